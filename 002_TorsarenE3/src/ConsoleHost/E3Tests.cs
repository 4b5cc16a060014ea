namespace Torsaren.E3.ConsoleHost;

public static class E3Tests
{
    public static int Run() { return 1; }
}
