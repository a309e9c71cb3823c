// Stand-in for ViewPagerIndicator's PageIndicator and CirclePageIndicator (outside code, not served for this target):
// bound to a ViewPager, it follows the pager's current page and shows a circle for each page, the current one filled.
using System.Linq;
using Android.Content;
using Android.Support.V4.View;
using Android.Views;

namespace SolvoTia
{
    public interface PageIndicator
    {
        void SetViewPager(ViewPager view);
    }

    public class CirclePageIndicator : View, PageIndicator
    {
        private ViewPager viewPager;
        private int currentPage;

        public CirclePageIndicator(Context context) : base(context) { }

        public void SetViewPager(ViewPager view)
        {
            viewPager = view;
            currentPage = view.CurrentItem;
            view.PageSelected += (sender, e) => currentPage = e.Position;
        }

        public override string ToString()
        {
            return viewPager == null ? "" : string.Concat(Enumerable.Range(0, viewPager.Adapter.Count).Select(i => i == currentPage ? "●" : "○"));
        }
    }
}
