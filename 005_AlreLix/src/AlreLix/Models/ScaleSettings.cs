/*
 * Holds one scale's configuration and formats its labels. DisplayTitle and Clone read the same
 * settable properties, and ScaleModelExtensions maps the model enum to a display name.
 */
using System.Globalization;

namespace AlreLix.Models
{
    public class ScaleSettings
    {
        public int ScaleNumber { get; set; }

        public ScaleModel Model { get; set; }

        public string IpAddress { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        public string DisplayTitle
        {
            get
            {
                // A blank description is replaced by a fixed Persian placeholder, and invariant
                // culture keeps the number's format stable, so scale 3 with "Front" gives "3 -
                // Front".
                string label = string.IsNullOrWhiteSpace(Description) ? "بدون شرح" : Description;
                return string.Format(CultureInfo.InvariantCulture, "{0} - {1}", ScaleNumber, label);
            }
        }

        public ScaleSettings Clone()
        {
            // Copies all five settable properties into a new object, so later assignments on the
            // copy do not touch the original.
            return new ScaleSettings
            {
                ScaleNumber = ScaleNumber,
                Model = Model,
                IpAddress = IpAddress,
                Description = Description,
                IsActive = IsActive
            };
        }
    }

    public static class ScaleModelExtensions
    {
        public static string ToDisplayName(this ScaleModel model)
        {
            switch (model)
            {
                case ScaleModel.Radin6700:
                    return "رادین 6700";
                case ScaleModel.RadinMk2:
                    return "رادین MK2";
                case ScaleModel.DalbebexM525:
                    return "Dalbebex M525";
                // Models without a case fall back to the name of the enum member.
                default:
                    return model.ToString();
            }
        }
    }
}
