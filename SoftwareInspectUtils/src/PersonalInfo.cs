/*
 * Person records shared by the database layer and JSON exchange. DeviceInfo extends PersonalInfo
 * with an IP address and can be built from an existing person.
 */
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;


namespace SoftwareInspect.Utils
{
    /// <summary>
    /// 抽象人员信息
    /// </summary>
    public class PersonalInfo
    {
        /// <summary>
        /// 用户id
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }
        /// <summary>
        /// 部门
        /// </summary>
        [JsonProperty("department")]
        public string Department { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// mac地址
        /// </summary>
        [JsonProperty("mac")]
        public string Mac { get; set; }

        /// <summary>
        /// 真实mac地址
        /// </summary>
        [JsonProperty("realmac")]
        public string RealMac { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }
    }


    /// <summary>
    /// Carries the same serialized fields as PersonalInfo plus an "ip" field.
    /// </summary>
    public class DeviceInfo : PersonalInfo
    {
        /// <summary>
        /// ip address
        /// </summary>
        [JsonProperty("ip")]
        public string IP { get; set; }


        public DeviceInfo() : base()
        {

        }

        /// <summary>
        /// Copies each of the six PersonalInfo properties one by one; a null person throws
        /// NullReferenceException.
        /// </summary>
        public DeviceInfo(PersonalInfo person)
        {
            this.Id = person.Id;
            this.Department = person.Department;
            this.Name = person.Name;
            this.Mac = person.Mac;
            this.RealMac = person.RealMac;
            this.Comment = person.Comment;
        }

        /// <summary>
        /// Copies the person through the constructor above, then sets IP.
        /// </summary>
        public DeviceInfo(PersonalInfo person, string ip) : this(person)
        {
            this.IP = ip;
        }
    }
}
