/*
 * Names two modes, injected input and automation timing, for correlating input with a process.
 */
namespace Torvevex.Shared;

public enum InputProcessCorrelationMode
{
    InjectedInput,
    AutomationTiming
}
