namespace WebServiceController
{
using System.Web.Script.Serialization;

/// <summary>
/// Version record for the instrument's firmware, with the version encoded as numbers.
/// </summary>
public class PBMVersionManagerVO : AppVersionManagerVO
{
    [ScriptIgnore]
    public int[] Nums;

    public PBMVersionManagerVO()
    {
    }

    /// <summary>
    /// Only the "major.XY" form is parsed. Index 0 stays 0, index 1 holds the major number, and
    /// index 2 holds the suffix read in base 36, where 0-9 count as 0-9 and A-Z as 10-35. For
    /// example, "3.1B" gives [0,3,47] (1*36+11), and "3.7" gives [0,3,7]. Any other form leaves
    /// [0,0,0].
    /// </summary>
    public void setNums()
    {
        int[] numArray = new int[3];
        if (!(string.IsNullOrEmpty(this.appVersion) || !"PBM".Equals(this.appName)))
        {
            string[] strArray = this.appVersion.Split(new char[] { '.' });
            if (strArray.Length == 2)
            {
                numArray[1] = int.Parse(strArray[0]);
                if (strArray[1].Length == 2)
                {
                    numArray[2] = ((strArray[1][0] < 'A') ? (strArray[1][0] - '0') : (10 + (strArray[1][0] - 'A'))) * 0x24;
                    numArray[2] += (strArray[1][1] < 'A') ? (strArray[1][1] - '0') : (10 + (strArray[1][1] - 'A'));
                }
                else
                {
                    numArray[2] = (strArray[1][0] < 'A') ? (strArray[1][0] - '0') : (10 + (strArray[1][0] - 'A'));
                }
            }
        }
        this.Nums = numArray;
    }
}
}
