/*
 * Splits a CC version such as "1.2.3" into {1, 2, 3}, left in Nums. Nums stays three zeros for
 * other app names or an empty version, and a non-numeric part throws FormatException.
 */
namespace WebServiceController
{
using System.Linq;
using System.Web.Script.Serialization;

public class CCVersionManagerVO : AppVersionManagerVO
{
    /// <summary>
    /// JavaScriptSerializer skips this field.
    /// </summary>
    [ScriptIgnore]
    public int[] Nums;

    public CCVersionManagerVO()
    {
    }

    public void setNums()
    {
        int[] nums = new int[3];
        if (!string.IsNullOrEmpty(this.appVersion) && "CC".Equals(this.appName))
        {
            nums = (from s in this.appVersion.Split(new char[] { '.' }) select int.Parse(s)).ToArray();
        }
        this.Nums = nums;
    }
}
}
