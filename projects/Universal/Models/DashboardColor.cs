using System.Drawing;

namespace UniversalDashboard.Models
{
    /// <summary>
    /// A color given to an app cmdlet as an HTML color string (name, #rgb or rgb(...)) or as a
    /// System.Drawing.Color; HtmlColor is the value the page model stores.
    /// </summary>
    public class DashboardColor
    {
        public DashboardColor(string color)
        {
            HtmlColor = color;
        }

        public DashboardColor(Color color)
        {
            HtmlColor = ColorTranslator.ToHtml(color);
        }

        public string HtmlColor { get; }

        public override string ToString() => HtmlColor;
    }
}
