/*
 * Records for software found on a machine and the report a client sends. DBHelper stores each
 * SoftwareInfo as one software row, and ClientInfo groups a machine's MAC list with its software.
 */
using System;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;


namespace SoftwareInspect.Utils
{
    /// <summary>
    /// 抽象软件信息
    /// </summary>
    public class SoftwareInfo
    {
        /// <summary>
        /// 用户id
        /// </summary>
        [JsonProperty("person_id")]
        public long PersonId { get; set; }
        
        /// <summary>
        /// 软件名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        ///  软件版本
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }


        /// <summary>
        /// DBHelper checks this text for "OEM" to mark operating-system versions.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// 安装日期
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        /// <summary>
        /// 软件类型
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class ClientInfo
    {
        /// <summary>
        /// Can hold several addresses separated by ';'. DBHelper uppercases it in place and picks
        /// the first address not in its virtual list.
        /// </summary>
        public string Mac { get; set; }

        public SoftwareInfo[] Softwares { get; set;}

    }
  
}
