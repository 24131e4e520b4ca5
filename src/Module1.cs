using System.Diagnostics;

public static class Module1
{
    // Debug output helper: writes the text to the trace listeners
    public static void ODS_BASIC(uint nLevel, string sText, int nParam1, int nParam2, int nParam3, int nParam4)
    {
        Trace.Write(sText);
    }
}
