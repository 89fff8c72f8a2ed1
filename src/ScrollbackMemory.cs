/*
 * Roughly estimates scrollback memory in MiB from the history length and the screen size.
 */
namespace Terminal.App;

internal readonly record struct ScrollbackMemory(double BaseMiB, double TypicalLowMiB, double TypicalHighMiB)
{
  public static ScrollbackMemory Estimate(int historyLines, int columns, int screenRows)
  {
    var rows = (long)Math.Max(0, historyLines) + Math.Max(1, screenRows);
    // For example, 10000 history lines, 30 screen rows and 120 columns give about 13.8 MiB base.
    double baseBytes = (double)rows * Math.Max(1, columns) * 12;
    double typicalBytes = baseBytes + rows * 256.0;
    return new ScrollbackMemory(baseBytes / 1048576.0, typicalBytes / 1048576.0, typicalBytes / 1048576.0 * 2.0);
  }
}
