/*
 * Data-contract record pairing a connection status with an email id. The timestamp parameter of
 * the second constructor is not stored.
 */
namespace WebServiceController
{
using System;
using System.Runtime.Serialization;

[DataContract]
public class PBMConnectionVO
{
    public PBMConnectionVO()
    {
    }

    public PBMConnectionVO(DateTime timestamp, bool status, string emailId)
    {
        this.status = status;
        this.emailId = emailId;
    }

    [DataMember]
    public bool status { get; set; }

    [DataMember]
    public string emailId { get; set; }
}
}
