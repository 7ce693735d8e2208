// The game's pause menu (HOST.md): built per scene; `pause`, `back`, `click`, `slider`, `page`.
static class Menu
{
    public static void Build() { }
    public static void Run(string[] w) => System.Console.WriteLine("unknown command: " + string.Join(" ", w));
}
