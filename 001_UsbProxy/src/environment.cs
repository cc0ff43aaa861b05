/// <summary>
/// Returns the program's folder under the machine-wide common application data path, creating it
/// first if missing, so files can be written there.
/// </summary>
public static class environment
{
    public static string getStdDirectory()
    {
        string sStdDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        string sStd = System.IO.Path.Combine(sStdDir, "BRIRENEX.UsbProxy");
        if (!System.IO.Directory.Exists(sStd))
        {
            System.IO.Directory.CreateDirectory(sStd);
        }

        return sStd;
    }
}
