/*
 * The outcome of a check, which MainForm uses to color each result row.
 */
namespace ACT
{
    internal enum Status
    {
        Pass = 0,
        Warn = 1,
        Fail = 2,
        Info = 3,
        Running = 4
    }
}
