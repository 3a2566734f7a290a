using AldeRex.UI.ViewModels;

namespace AldeRex.UI;

/// <summary>The shell's navigation keys of the pages other parts jump to.</summary>
public static class ModuleNav
{
    public static string DataRecovery => ia.lk.aO();
    public static string Results => ia.lk.fw();
    public static string Report => ia.lk.cQ();
    public static string VirtualDisk => ia.lk.GV();
    public static string RaidSet => ia.lk.Gb();
}
