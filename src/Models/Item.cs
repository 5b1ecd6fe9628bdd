/*
 * Base menu entry with a numeric Id and a Title, extended by MainMenuItem and SettingItem.
 */
namespace DrariRix.Models
{
    public class Item
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
}
