/*
 * Selects whether a copy flushes its destination never, after every write, or once at the end.
 */
namespace ToolkitModule
{
    public enum CopyToOptions
    {
        None,
        Flush,
        FlushFinal
    }
}
