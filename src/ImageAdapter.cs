/*
 * Supplies the pages of a slide pager. Each page is an ImageView built on demand for one of four
 * fixed drawables, added to the pager when needed and removed again when the pager drops it.
 */
using Android.Content;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace SolvoTia
{
    public class ImageAdapter : PagerAdapter
    {
        private readonly Context context;
        private readonly int[] images = { Resource.Drawable.slide1, Resource.Drawable.slide2, Resource.Drawable.slide3, Resource.Drawable.slide4 };

        public ImageAdapter(Context context)
        {
            this.context = context;
        }

        public override int Count
        {
            get { return images.Length; }
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object @object)
        {
            // InstantiateItem returns the view itself as the page object, so a plain reference
            // comparison identifies the page.
            return view == @object;
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            var imageView = new ImageView(context);
            imageView.SetImageResource(images[position]);
            container.AddView(imageView);
            return imageView;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            container.RemoveView((View)@object);
        }
    }
}
