/*
 * Turns a PBM version "major.xy" into Nums {0, major, code}. Each character of xy is read as a
 * base-36 digit, with 0–9 giving 0–9 and A–Z giving 10–35. For example, "3.1Z" gives 1*36+35 = 71,
 * so Nums is {0, 3, 71}, while "3.7" gives {0, 3, 7}. Nums stays all zeros for other app names,
 * for an empty version or when the version does not split into exactly two parts.
 */
namespace WebServiceController
{
using System.Web.Script.Serialization;

public class PBMVersionManagerVO : AppVersionManagerVO
{
    [ScriptIgnore]
    public int[] Nums;

    public PBMVersionManagerVO()
    {
    }

    public void setNums()
    {
        int[] nums = new int[3];
        if (!string.IsNullOrEmpty(this.appVersion) && "PBM".Equals(this.appName))
        {
            string[] parts = this.appVersion.Split(new char[] { '.' });
            if (parts.Length == 2)
            {
                nums[1] = int.Parse(parts[0]);
                if (parts[1].Length == 2)
                {
                    // Two characters form a two-digit base-36 number, with the first worth 36
                    // times its value.
                    nums[2] = ((parts[1][0] < 'A') ? (parts[1][0] - '0') : (10 + (parts[1][0] - 'A'))) * 36;
                    nums[2] += (parts[1][1] < 'A') ? (parts[1][1] - '0') : (10 + (parts[1][1] - 'A'));
                }
                else
                {
                    nums[2] = (parts[1][0] < 'A') ? (parts[1][0] - '0') : (10 + (parts[1][0] - 'A'));
                }
            }
        }
        this.Nums = nums;
    }
}
}
