/*
 * One usage record: id, log type, material name, command, info, remarks and time.
 */
using System;
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Models.Model
{
    /// <summary>
    /// One usage record.
    /// </summary>
    public class UserOperateDate
    {
        public string Id { get; set; }
        public UserOperateLogType LogType { get; set; }
        public string SourceMaterialName { get; set; }
        public OperateCommand OperateCommand { get; set; }
        public string Info { get; set; }
        /// <summary>
        /// The usage test finds Remarks as a &lt;Remarks&gt; element in the saved XML file.
        /// </summary>
        public string Remarks { get; set; }
        public DateTime DateTime { get; set; }
    }
}
