/*
 * Holds a scale reading as sent to the API: a status plus either metric or avoirdupois weight,
 * whichever the scale reported, and pairs the last sent reading with its send time for
 * ScaleManager's staleness check.
 */
using System;

namespace HorizonShippingApp
{
    [Serializable]
    public class ScaleData: IEquatable<ScaleData>
    {
        public MetricUnits metricUnits;
        public AvoirdupoisUnits avoirdupoisUnits;
        public ScaleStatus status;

        public ScaleData()
        {
        }

        public ScaleData(ScaleStatus status)
        {
            this.status = status;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();

        }

        /// <summary>
        /// Readings in the same unit system compare their weight parts and status; a pound reading
        /// never equals a kilogram one; when neither side has a weight, only the status is
        /// compared, as for NOT_CONNECTED readings.
        /// </summary>
        public bool Equals(ScaleData other)
        {
            if (other == null)
                return false;
            if (avoirdupoisUnits != null && other.avoirdupoisUnits != null)
            {
                return (avoirdupoisUnits.pounds == other.avoirdupoisUnits.pounds &&
                    avoirdupoisUnits.ounces == other.avoirdupoisUnits.ounces &&
                        status.Equals(other.status));
            }
            else if (metricUnits != null && other.metricUnits != null)
            {
                return (metricUnits.kilograms == other.metricUnits.kilograms &&
                    metricUnits.grams == other.metricUnits.grams &&
                        status.Equals(other.status));
            }
            else if (avoirdupoisUnits != null && other.metricUnits != null)
            {
                return false;
            }
            else if (other.avoirdupoisUnits != null && metricUnits != null)
            {
                return false;
            }
            else
            {
                return status.Equals(other.status);
            }
        }
    }

    public class MetricUnits
    {
        /// <summary>
        /// Grams left over after whole kilograms are removed, so 1250 g is stored as 1 kg and 250
        /// g.
        /// </summary>
        public Int64? grams;
        public Double? kilograms;
    }

    public class AvoirdupoisUnits
    {
        public Int64? pounds;
        /// <summary>
        /// Ounces left over after whole pounds, rounded to two decimals, so 30 oz is stored as 1 lb
        /// and 14 oz.
        /// </summary>
        public Double? ounces;
    }

    public class PostedData
    {
        public ScaleData data;
        public DateTime postedtime;

        public PostedData(ScaleData data, DateTime postedtime)
        {
            this.data = data;
            this.postedtime = postedtime;
        }
    }
}
