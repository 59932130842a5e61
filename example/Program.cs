class Program { static void Main() { } } // PLACEHOLDER
