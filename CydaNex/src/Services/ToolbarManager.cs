using Xamarin.Forms;

namespace CydaNex.Services
{
    /// <summary>
    /// Adds toolbar items to a page, each at most once.
    /// </summary>
    public class ToolbarManager
    {
        readonly Page page;

        public ToolbarManager(Page page)
        {
            this.page = page;
        }

        public void Add(ToolbarItem item)
        {
            if (!page.ToolbarItems.Contains(item))
            {
                page.ToolbarItems.Add(item);
            }
        }
    }
}
