/* Stand-in for Windows' kernel32 SetThreadExecutionState, which the wrapper's
 * PreventForCurrentThread calls (start_app) to keep the station awake.
 * Built as libkernel32.so beside each program that loads the wrapper on a
 * machine without Windows (stubs/kernel32.targets); it keeps the flags asked
 * for and returns the previous ones, as the real call does. */
static __thread unsigned int execution_state = 0;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = execution_state;
    execution_state = flags;
    return previous;
}
