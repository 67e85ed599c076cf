namespace TerminalService
{
    class MyLoger
    {
        public static void WriteEntry(string function, string desc)
        {
        }
    }
}
