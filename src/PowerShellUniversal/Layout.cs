/*
 * Groups layout item arrays into five size tiers, from Lg down to Xxs. Any tier may be null.
 */
namespace PowerShellUniversal
{
    public class Layout
    {
        public LayoutItem[] Lg { get; set; }
        public LayoutItem[] Md { get; set; }
        public LayoutItem[] Sm { get; set; }
        public LayoutItem[] Xs { get; set; }
        public LayoutItem[] Xxs { get; set; }
    }
}
