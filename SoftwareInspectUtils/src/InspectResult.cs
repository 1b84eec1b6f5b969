/*
 * Data-transfer classes for inspection results, serialized with Newtonsoft.Json under the
 * snake_case or camelCase names set by the JsonProperty attributes. The classes hold only data and
 * contain no logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoftwareInspect.Utils
{
    /// <summary>
    /// Pairs one person with that person's reported software list.
    /// </summary>
    public class Computer
    {
        [JsonProperty("personal_info")]
        public PersonalInfo PersonalInfo { get; set; }

        [JsonProperty("softwareinfo_list")]
        public List<SoftwareInfo> SoftwareInfoList { get; set; }
    }


    /// <summary>
    /// An inspection reply: a code, a task id, and the person and software lists, as flat lists
    /// that are linked through SoftwareInfo.PersonId.
    /// </summary>
    public class InspectResult
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("persons")]
        public List<PersonalInfo> persons { get; set; }

        [JsonProperty("softwares")]
        public List<SoftwareInfo> SoftwareInfoList { get; set; }
    }


    /// <summary>
    /// A summary for one software name, version and type, with counters for unapproved installs and
    /// for installs by age.
    /// </summary>
    public class Install
    {
        /// <summary>
        /// 软件名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// 软件版本
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
        /// <summary>
        /// 软件类型
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// 未审批计数
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
        /// <summary>
        /// 10天之前安装计数
        /// </summary>
        [JsonProperty("install_before_10days")]
        public uint InstallBefore10Days { get; set; }
        /// <summary>
        /// 自上次审核后安装计数
        /// </summary>
        [JsonProperty("install_since_last_check")]
        public uint InstallSinceLastCheck { get; set; }
    }
}
