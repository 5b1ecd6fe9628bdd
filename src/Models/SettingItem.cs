/*
 * A menu Item with a Type string added alongside Id and Title.
 */
using System;
namespace DrariRix.Models
{
    public class SettingItem : Item
    {
        public string Type { get; set; }
    }
}
