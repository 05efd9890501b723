/*
 * Builds a house ad that promotes app features. On each Build call it picks one promo by the
 * current local time through MinenixAdRotation. It then fills a MinenixAdSpec with localized texts
 * and that promo's colours, and MinenixAdCanvas renders the spec for the given surface.
 */
using System;
using System.Windows;

namespace FamilyPlanner
{
    // House ad creative that promotes app features, rotating between its promos over time.
    public sealed class MinenixFeaturePromoCreative : IMinenixAdCreative
    {
        /// <summary>
        /// Holds only keys and colour strings. The texts are localized at build time, so a language
        /// change shows on the next build.
        /// </summary>
        private sealed class Promo
        {
            public string Glyph, TitleKey, BodyKey, Start, End, CtaForeground;
            public Promo(string glyph, string titleKey, string bodyKey, string start, string end, string ctaForeground)
            {
                Glyph = glyph; TitleKey = titleKey; BodyKey = bodyKey;
                Start = start; End = end; CtaForeground = ctaForeground;
            }
        }

        // Glyph, text keys, background gradient and button text colour of each promo.
        private static readonly Promo[] Promos = new[]
        {
            new Promo("▦", "ad.promoTimetableTitle", "ad.promoTimetableBody", "#FF7A18", "#FF2D75", "#C2185B"),
            new Promo("detail_incomplete", "ad.promoTasksTitle", "ad.promoTasksBody", "#059669", "#0891B2", "#047857")
        };

        public UIElement Build(MinenixAdSurface surface)
        {
            // The index is chosen from the current time and the promo count, so adding a promo to
            // the array changes the rotation.
            Promo p = Promos[MinenixAdRotation.PickIndex(DateTime.Now, Promos.Length)];
            // Text and the button background are fixed white, while the button text takes the
            // promo's own colour.
            return MinenixAdCanvas.Build(surface, new MinenixAdSpec
            {
                Glyph = p.Glyph, Title = MinenixLocalization.T(p.TitleKey), Body = MinenixLocalization.T(p.BodyKey),
                Tag = MinenixLocalization.T("ad.promoTag"), Cta = MinenixLocalization.T("ad.cta"),
                BackgroundStart = p.Start, BackgroundEnd = p.End, Foreground = "#FFFFFF",
                CtaBackground = "#FFFFFF", CtaForeground = p.CtaForeground
            });
        }
    }
}
