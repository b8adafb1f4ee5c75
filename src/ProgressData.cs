/// <summary>
/// Report of step Progress out of TotalProgress, with a label in PatchData.
/// </summary>
public class ProgressData
{
    public int Progress;
    public int TotalProgress;
    public string PatchData;
}
