/*
 * Marker attribute for public methods that Localizer calls with the storage.
 */
using System;

namespace LocalizeMe
{
    [AttributeUsage(AttributeTargets.Method)]
    public class BeforLocalizationAttribute : Attribute
    {
        public BeforLocalizationAttribute()
        {

        }
    }
}
