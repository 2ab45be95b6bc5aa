// Stand-in for the Google Mobile Ads plug-in (GoogleMobileAds.Api), not the real ad service: a
// banner "loads" by printing "ad: banner <size> <position>".
using System;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        /// <summary>
        /// Does nothing in this stub; the Google Mobile Ads plug-in initializes its SDK here.
        /// </summary>
        public static void Initialize(string appId)
        {
        }
    }

    public enum AdPosition
    {
        Top
    }

    public class AdSize
    {
        public static readonly AdSize Banner = new AdSize(320, 50);

        public int Width { get; }
        public int Height { get; }

        public AdSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() => new AdRequest();
        }
    }

    public class BannerView
    {
        private readonly AdSize size;
        private readonly AdPosition position;

        public BannerView(string adUnitId, AdSize size, AdPosition position)
        {
            this.size = size;
            this.position = position;
        }

        public void LoadAd(AdRequest request) => Console.WriteLine("ad: banner " + size.Width + "x" + size.Height + " " + position);
    }
}
