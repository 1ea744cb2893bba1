/*
 * Holds an application release record: download URL, version text, target organisation, an applyOn
 * number, the version it replaces, status and app name. Only the members marked [DataMember] take
 * part in data-contract serialization. The CC and PBM subclasses read appVersion and appName from
 * it to turn the version into numbers.
 */
namespace WebServiceController
{
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

[DataContract]
public class AppVersionManagerVO
{
    public AppVersionManagerVO()
    {
    }

    /// <summary>
    /// The other fields keep their defaults: null strings and applyOn 0.
    /// </summary>
    public AppVersionManagerVO(string downloadURL, string appVersion, string status)
    {
        this.downloadURL = downloadURL;
        this.appVersion = appVersion;
        this.status = status;
    }

    public AppVersionManagerVO(string downloadURL, string appVersion, string applyToOrg, long applyOn, string replacedVersion, string status, string appName)
    {
        this.downloadURL = downloadURL;
        this.appVersion = appVersion;
        this.applyToOrg = applyToOrg;
        this.applyOn = applyOn;
        this.replacedVersion = replacedVersion;
        this.status = status;
        this.appName = appName;
    }

    /// <summary>
    /// Copies every field except id, so the copy's id is null.
    /// </summary>
    public AppVersionManagerVO(AppVersionManagerVO otherVersion)
    {
        this.downloadURL = otherVersion.downloadURL;
        this.appVersion = otherVersion.appVersion;
        this.applyToOrg = otherVersion.applyToOrg;
        this.applyOn = otherVersion.applyOn;
        this.replacedVersion = otherVersion.replacedVersion;
        this.status = otherVersion.status;
        this.appName = otherVersion.appName;
    }

    [DataMember]
    public string id { get; set; }

    [DataMember]
    public string downloadURL { get; set; }

    [DataMember]
    public string appVersion { get; set; }

    [DataMember]
    public string applyToOrg { get; set; }

    [DataMember]
    public long applyOn { get; set; }

    [DataMember]
    public string replacedVersion { get; set; }

    [DataMember]
    public string status { get; set; }

    [DataMember]
    public string appName { get; set; }
}
}
