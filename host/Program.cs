namespace CyriBex.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            System.Console.WriteLine("usage: host <folder>");
            return 0;
        }
    }
}
