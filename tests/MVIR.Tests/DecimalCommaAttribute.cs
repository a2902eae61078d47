using System;
using System.Globalization;
using System.Reflection;
using Xunit.Sdk;

namespace MVIR.Tests
{
    /// <summary>
    /// Runs each test under a culture whose decimal separator is a comma, as on a German or French machine.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DecimalCommaAttribute : BeforeAfterTestAttribute
    {
        private CultureInfo original;

        public override void Before(MethodInfo methodUnderTest)
        {
            // Kept so After can restore the culture for the tests that follow.
            original = CultureInfo.CurrentCulture;
            // InvariantCulture is read-only, so a clone is changed instead.
            CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = culture;
        }

        public override void After(MethodInfo methodUnderTest)
        {
            CultureInfo.CurrentCulture = original;
        }
    }
}
