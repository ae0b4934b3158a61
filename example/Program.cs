namespace DaxscillaExample
{
    // Placeholder until the Editor issue brings the example.
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}
