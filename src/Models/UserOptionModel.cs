/*
 * Holds one stored set of user options, with id marked as the key for tools that read data
 * annotations.
 */
using System;
using PelreRel.Enums;
using System.ComponentModel.DataAnnotations;
namespace PelreRel.Models
{
    public class UserOptionModel
    {
        [Key]
        public int id { get; set; }
		public string default_path { get; set; }
        public bool skip_wf_cache { get; set; }
        public bool is_read_news { get; set; }
        /// <summary>
        /// Stays at DateTime.MinValue until assigned, since it is a non-nullable value type.
        /// </summary>
        public DateTime read_news_date { get; set; }
        public bool is_start_auto { get; set; }
        public string server_name { get; set; }
    }
}
