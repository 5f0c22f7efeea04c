// STAND-IN for the HUD capture helper (hud-capture.exe) that ScreenMonitor runs. The real helper
// captures the Fortnite window and reads its HUD with Windows OCR; neither a screen, the game nor
// that OS service can be had here. This stand-in speaks the same protocol on standard output
// ("status\t<word>", "open\t<n>"):
//   --frames <ja|en>      each line read from standard input is the text of one captured frame; a
//                         chest notification that was not on the previous frame is one opening.
//   --live <pid> <ja|en>  there is nothing to capture: reports "unavailable" and stays until the
//                         process <pid> exits.
using System.Diagnostics;

if (args is ["--frames", var language])
{
    // The chest notification as the game words it in each language.
    var notification = language == "en" ? "Search chests" : "宝箱を物色";
    Console.Out.WriteLine("status\tactive");
    var wasShown = false;
    while (Console.In.ReadLine() is { } frame)
    {
        var shown = frame.Contains(notification, StringComparison.OrdinalIgnoreCase);
        if (shown && !wasShown) Console.Out.WriteLine("open\t1");
        wasShown = shown;
    }
    return 0;
}
if (args is ["--live", var pid, _] && int.TryParse(pid, out var parentId))
{
    Console.Out.WriteLine("status\tunavailable");
    try
    {
        using var parent = Process.GetProcessById(parentId);
        parent.WaitForExit();
    }
    catch (ArgumentException) { }
    return 0;
}
Console.Error.WriteLine("usage: hud-capture --frames <ja|en> | --live <pid> <ja|en>");
return 2;
