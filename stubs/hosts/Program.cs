// PLACEHOLDER
class Program { static void Main() { } }
