/*
 * One remote command and its reading as exchanged with the web service as JSON; the controller
 * fills readValue and clears active before posting it back.
 */
using System.Runtime.Serialization;

namespace WebServiceController
{
    [DataContract]
    public class LccCommandVO
    {
        [DataMember]
        public string commandText { get; set; }

        [DataMember]
        public bool active { get; set; }

        [DataMember]
        public string ownerId { get; set; }

        [DataMember]
        public int id { get; set; }

        [DataMember]
        public string readValue { get; set; }

        /// <summary>
        /// A data-contract serializer would skip this and publishedBy; JavaScriptSerializer, which
        /// the controller uses, includes them.
        /// </summary>
        public int checksum { get; set; }

        /// <summary>
        /// UTC milliseconds since the Unix epoch; 0 or less makes pullingCommandAsync skip its
        /// one-minute age check.
        /// </summary>
        [DataMember]
        public long date { get; set; }

        public string publishedBy { get; set; }

        public LccCommandVO()
        {
        }

        public LccCommandVO(string commandTextIn, bool activeIn, string ownerIdIn)
        {
            commandText = commandTextIn;
            active = activeIn;
            ownerId = ownerIdIn;
        }

        public LccCommandVO(string commandTextIn, bool activeIn, string ownerIdIn, int idIn, string readValueIn, int checksum)
        {
            commandText = commandTextIn;
            active = activeIn;
            ownerId = ownerIdIn;
            id = idIn;
            readValue = readValueIn;
            this.checksum = checksum;
        }

        /// <summary>
        /// date, checksum and publishedBy are not copied and stay at their defaults.
        /// </summary>
        public LccCommandVO(LccCommandVO otherCmd)
        {
            commandText = otherCmd.commandText;
            active = otherCmd.active;
            ownerId = otherCmd.ownerId;
            id = otherCmd.id;
            readValue = otherCmd.readValue;
        }
    }
}
