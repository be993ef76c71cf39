using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// A scale has a domain (domain), a exponent whose unit is 10, that is,
    /// xexp = xdomain / 10(exponentValue);
    /// </summary>
    public class Scale
    {
        #region Public Constants

        /// <summary>
        /// Labels resolve one hundredth of the shown span, and the same fraction of a unit distance
        /// is the tolerance that keeps the last tick.
        /// </summary>
        public const float RelativeAccuracy = 0.01f;

        #endregion Public Constants

        #region Private Members

        private Range domain = Range.Empty;
        /// <summary>
        /// Divisor applied to every label; SampleForDisplay overwrites it on each call.
        /// </summary>
        private float exponentValue = 1.0f;
        private float majorTick = 0f;
        private float minorTick = 0f;
        private bool autoScale = true;

        /// <summary>
        /// If true, the scale accepts only integer values
        /// </summary>
        private bool integerScale;

        private bool logarithmic;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        public Range Domain
        {
            get => domain;
            set
            {
                // Low above High throws; equal bounds are accepted, leaving a zero span.
                if (Compare.Floats(value.Low, value.High) > 0)
                {
                    throw new ArgumentException("Illegal domain:" + value);
                }
                domain = value;
            }
        }

        /// <summary>
        /// Gets or sets the exponent value.
        /// </summary>
        /// <value>The exponent value.</value>
        public float ExponentValue
        {
            get => exponentValue;
            set => exponentValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [auto scale].
        /// </summary>
        /// <value><c>true</c> if [auto scale]; otherwise, <c>false</c>.</value>
        public bool AutoScale
        {
            get => autoScale;
            set => autoScale = value;
        }

        /// <summary>
        /// If true, the scale accepts only integer values
        /// </summary>
        /// <value><c>true</c> if [integer scale]; otherwise, <c>false</c>.</value>
        public bool IntegerScale
        {
            get => integerScale;
            set => integerScale = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [logarithmic].
        /// </summary>
        /// <value><c>true</c> if [logarithmic]; otherwise, <c>false</c>.</value>
        public bool Logarithmic
        {
            get => logarithmic;
            set => logarithmic = value;
        }

        /// <summary>
        /// Gets or sets the major tick units. If logarithmic scale, it corresponds to magnitude.
        /// </summary>
        /// <value>The major tick.</value>
        public float MajorTick
        {
            get => majorTick;
            set => majorTick = value;
        }

        public float MinorTick
        {
            get => minorTick;
            set => minorTick = value;
        }

        #endregion

        #region Private Static Functions

        /// <summary>
        /// Gets the magnitude order.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private static float GetMagnitudeOrder(float value)
        {
            // Returns the smallest power of ten not below the value: 250 gives 1000, 100 gives
            // 100, 0.03 gives 0.1. Zero or negative gives 1.
            float magnitude = 1;
            if (value > 0)
            {
                if (value > 1)
                {
                    while (magnitude < value)
                    {
                        magnitude *= 10;
                    }
                }
                else
                {
                    while (magnitude / 10 >= value)
                    {
                        magnitude /= 10;
                    }
                }
            }

            return magnitude;
        }

        #endregion Private Static Functions

        #region Public Methods

        /// <summary>
        /// Gets the tick label format.
        /// </summary>
        /// <value>The tick label format.</value>
        public string TickLabelFormat
        {
            get
            {
                string format;
                // Integer scales with exponent 1 show no decimals. Otherwise decimals come from 1%
                // of the shown span, e.g. domain 0..2 gives accuracy 0.02 and "{0:F2}".
                if (integerScale && Compare.Equals(exponentValue, 1))
                {
                    format = "{0:F0}";
                }
                else
                {
                    float accuracy = Scale.RelativeAccuracy * (domain.High - domain.Low) / exponentValue;
                    format = GetFormatWithAccuracy(accuracy);
                }

                return format;
            }
        }

        /// <summary>
        /// Gets the format with accuracy given a specific accuracy.
        /// </summary>
        /// <param name="accuracy">The accuracy.</param>
        /// <returns></returns>
        private static string GetFormatWithAccuracy(float accuracy)
        {
            // Counts decimals until the accuracy reaches 0.9: 0.5 gives one, 0.02 gives two, and
            // zero or negative accuracy gives none.
            int decimals = 0;
            if (accuracy > 0)
            {
                while (accuracy < 0.9)
                {
                    accuracy *= 10;
                    decimals++;
                }
            }

            return "{0:F" + decimals + "}";
        }

        #endregion Public Methods

        #region Constructors

        public Scale()
        {
        }

        public Scale(Range aDomain, float anExponentValue, bool isIntegerScale)
        {
            Domain = aDomain;
            exponentValue = anExponentValue;
            integerScale = isIntegerScale;
        }

        #endregion Constructors

        #region Public Members

        /// <summary>
        /// Formats the specified format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="tickValue">The tick value.</param>
        /// <returns></returns>
        public string Format(string format, float tickValue)
        {
            string label = FormatFull(format, tickValue);
            // Trailing zeros are cut only when a '.' follows the first character, so "2.500"
            // becomes "2.5" and "3.000" becomes "3", while "100" stays intact.
            if (label.IndexOf(".") > 0)
            {
                while (label.EndsWith("0"))
                {
                    label = label.Substring(0, label.Length - 1);
                }

                if (label.EndsWith("."))
                {
                    label = label.Substring(0, label.Length - 1);
                }
            }

            return label;
        }

        protected string FormatFull(string format, float tickValue)
        {
            // Formats with the current culture after dividing by ExponentValue, so labels are in
            // exponent units.
            return string.Format(format, tickValue / ExponentValue).Trim();
        }

        /// <summary>
        /// Samples this scale to display it.
        /// </summary>
        /// <param name="scaleLength">Length of the scale.</param>
        /// <param name="discreteScaleUnits">The discrete scale units. If 0, the sampling is not discretized. This allows to
        /// divide the scale into a number of intervals whose centers are candidates for ticks.</param>
        /// <param name="labelWidth">Width of the label.</param>
        /// <returns>A list of ticks to display</returns>
        public IList<Tick> SampleForDisplay(float scaleLength, int discreteScaleUnits, float labelWidth)
        {
            // The exponent is set before the early return, so it changes even when no ticks come
            // back. Spans above 10000 are shown in thousandths of their magnitude: span 50000 has
            // magnitude 100000, giving exponent 100, so 50000 is labeled 500.
            float diff = domain.High - domain.Low;
            float magnitude = GetMagnitudeOrder(diff);
            if (magnitude > 10000)
            {
                ExponentValue = magnitude / 1000;
            }
            else
            {
                ExponentValue = 1;
            }

            IList<Tick> ticks = new List<Tick>();

            // Zero units would also divide by zero further down.
            if (domain.IsEmpty || discreteScaleUnits == 0)
            {
                return ticks;
            }

            if (logarithmic)
            {
                // Auto-scaled logarithmic axes always use decades with unit steps, replacing any
                // ticks that were set.
                if (autoScale)
                {
                    majorTick = 10;
                    minorTick = 1;
                }

                // Without a base above 1 and a positive step, no ticks are produced.
                if (majorTick > 1 && minorTick > 0)
                {
                    float magn = 1;
                    // The first positive bound anchors the decades; with none, 1 is used.
                    if (domain.Low > 0)
                    {
                        magn = domain.Low;
                    }
                    else if (domain.High > 0)
                    {
                        magn = domain.High;
                    }

                    // E.g. domain 3..2000 with base 10 starts at 1 and yields ticks 3 to 9, 10 to
                    // 90, 100 to 900, 1000 and 2000.
                    float baseMagn = (float)Math.Pow(majorTick, Math.Floor(Math.Log(magn,
                        majorTick)));
                    Range range = new Range(0, scaleLength);

                    for (float j = 1; j < majorTick; j += minorTick)
                    {
                        magn = baseMagn;
                        while (magn <= domain.High)
                        {
                            float x = (float)(magn * j);
                            if (x >= domain.Low && x <= domain.High)
                            {
                                float position = Transform(x, domain, range, logarithmic);

                                float accuracy = Scale.RelativeAccuracy * magn * minorTick / exponentValue;
                                string label = null;
                                // Only the powers of the base (j = 1) get labels, e.g. 10, 100 and
                                // 1000.
                                if (j == 1)
                                {
                                    string format = GetFormatWithAccuracy(accuracy);
                                    label = Format(format, x);
                                }

                                ticks.Add(new Tick(label, position));
                            }

                            magn *= majorTick;
                        }
                    }
                }
            }
            else
            {
                float discreteScaleDistance = scaleLength / discreteScaleUnits;
                float minAxisUnits = (domain.High - domain.Low) / discreteScaleUnits;
                string format = TickLabelFormat;

                // Converts the interval from scale-length units to domain units. Length 500 with
                // 50 units gives distance 10; with label width 40 the interval is 44, and with
                // span 100 the raw step is 8.8.
                if (autoScale)
                {
                    // 10% over to give more space between labels
                    float valueInterval = 1.1f * Math.Max(discreteScaleDistance, labelWidth);

                    // valueInterval / scaleLength: The (width * 1.1) refers to scale units domain, whereas scaleLength the percentage
                    majorTick = (float)valueInterval * diff / (float)scaleLength;
                    float majortickF;
                    string majorTickFormat;

                    // The step is doubled until its label is not zero, so each major step shows in
                    // the labels at the current format.
                    do
                    {
                        majorTickFormat = Format(format, majorTick);
                        majortickF = float.Parse(majorTickFormat);
                        if (Compare.Equals(majortickF, 0))
                        {
                            majorTick *= 2;
                        }
                    }
                    while (Compare.Equals(majortickF, 0));

                    // For instance: 0.00012 * ep / mg = 0.12
                    float magScale = 1;
                    // The step becomes a fraction of the magnitude, e.g. 9 / 100 = 0.09.
                    majortickF = majortickF * exponentValue / magnitude;
                    while (majortickF < 0.05)
                    {
                        majortickF *= 10;
                        magScale /= 10;
                    }

                    // Rounded up to 0.1, 0.2 or 0.5 of the magnitude, and anything from 0.5 up
                    // becomes 1; 0.09 becomes 0.1, giving a step of 10.
                    if (majortickF < 0.1)
                    {
                        majortickF = 0.1f;
                    }
                    else if (majortickF < 0.2)
                    {
                        majortickF = 0.2f;
                    }
                    else if (majortickF < 0.5)
                    {
                        majortickF = 0.5f;
                    }
                    else
                    {
                        majortickF = 1.0f;
                    }

                    majorTick = majortickF * magScale * magnitude;

                    // A minor step must cover at least 8 discrete units. A tenth, a fifth and a
                    // half of the major step are tried, else there are no minor ticks; with step
                    // 10 and 2 domain units per discrete unit, all three fail.
                    minorTick = majorTick / 10;
                    if (minorTick < minAxisUnits * 8)
                    {
                        minorTick = majorTick / 5;
                    }

                    if (minorTick < minAxisUnits * 8)
                    {
                        minorTick = majorTick / 2;
                    }

                    if (minorTick < minAxisUnits * 8)
                    {
                        minorTick = 0;
                    }
                }
                else if (Compare.Equals(majorTick, 0))
                {
                    // A fixed scale without a step gets one spanning the whole domain, so only
                    // both ends are ticked.
                    majorTick = domain.High - domain.Low;
                }

                if (Compare.Floats(majorTick, 0) > 0)
                {
                    // Ticks start at the domain low, not at a multiple of the step.
                    float tickValue = domain.Low;
                    float position = 0.0f;
                    while (position <= scaleLength + discreteScaleDistance * RelativeAccuracy)
                    {
                        string label = Format(format, tickValue);
                        ticks.Add(new Tick(label, position));
                        tickValue += majorTick;
                        // The position is recomputed from the value instead of accumulated, so
                        // rounding does not build up across ticks.
                        position = (float)(scaleLength * (tickValue - domain.Low) / (domain.High - domain.Low));
                    }
                }

                if (Compare.Floats(minorTick, 0) > 0)
                {
                    float tickValue = domain.Low;
                    float position = 0.0f;
                    while (position <= scaleLength + discreteScaleDistance * RelativeAccuracy)
                    {
                        // Minor ticks share the list with the major ones, carry no label and may
                        // sit at a major tick's position.
                        const string label = null;
                        ticks.Add(new Tick(label, position));
                        tickValue += minorTick;
                        position = (float)(scaleLength * (tickValue - domain.Low) / (domain.High - domain.Low));
                    }
                }
            }

            return ticks;
        }

        /// <summary>
        /// Transforms an x in inputRange coordinates into outputRange coordinates.
        /// </summary>
        /// <param name="x">A position in the inputRange coordinates</param>
        /// <param name="inputRange">The input range</param>
        /// <param name="outputRange">The output range</param>
        /// <param name="logarithmic">If true, the values inside inputRange are transformed to log10(x)</param>
        /// <returns>A position in outputRange coordinates</returns>
        public static float Transform(float x, Range inputRange, Range outputRange, bool logarithmic)
        {
            double low, high, tX;

            if (logarithmic)
            {
                double domain_low = inputRange.Low;
                // Non-positive bounds are replaced, low by 1 and high by twice the low, and x by
                // the low, so the logarithm is always defined.
                if (domain_low <= 0)
                {
                    domain_low = 1;
                }

                double domain_high = inputRange.High;
                if (domain_high <= 0)
                {
                    domain_high = domain_low * 2;
                }

                low = Math.Log10(domain_low);
                high = Math.Log10(domain_high);

                if (x <= 0)
                {
                    x = (float)domain_low;
                }

                // E.g. domain 1..1000 onto 0..300 maps x = 10 to log 1 and position 100; linearly,
                // 0..100 onto 0..500 maps 20 to 100.
                tX = Math.Log10(x);
            }
            else
            {
                low = inputRange.Low;
                high = inputRange.High;
                tX = x;
            }

            // Equal input bounds divide by zero in double arithmetic and give infinity or NaN
            // instead of an exception; CreateBestAxis widens zero spans before setting a domain.
            double scaleFactor = (outputRange.High - outputRange.Low) / (high - low);
            tX = (tX - low) * scaleFactor + outputRange.Low;
            return (float)tX;
        }

        /// <summary>
        /// The inverse transformation of Transform
        /// </summary>
        /// <param name="x">A position in outputRange coordinates</param>
        /// <param name="inputRange">The input range</param>
        /// <param name="outputRange">The output range</param>
        /// <param name="logarithmic">If true, the values outside inputRange are transformed to log10(x)</param>
        /// <returns>A position in inputRange coordinates</returns>
        public static float InverseTransform(float x, Range inputRange, Range outputRange, bool logarithmic)
        {
            double ret, low, high;

            if (logarithmic)
            {
                double domain_low = inputRange.Low;
                if (domain_low <= 0)
                {
                    domain_low = 1;
                }

                double domain_high = inputRange.High;
                if (domain_high <= 0)
                {
                    domain_high = domain_low * 2;
                }

                low = Math.Log10(domain_low);
                high = Math.Log10(domain_high);
            }
            else
            {
                low = inputRange.Low;
                high = inputRange.High;
            }

            // x itself is not clamped; with the same ranges, 100 maps back to 10.
            double scaleFactor = (outputRange.High - outputRange.Low) / (high - low);
            double diff = x - outputRange.Low;
            if (logarithmic)
            {
                double y = diff / scaleFactor + low;
                ret = Math.Pow(10, y);
            }
            else
            {
                ret = diff / scaleFactor + low;
            }

            return (float)ret;
        }

        #endregion Public Methods

        #region Tick Struct

        /// <summary>
        /// Represents a tick
        /// </summary>
        public struct Tick
        {
            #region Private Members

            /// <summary>
            /// A null label marks an unlabeled minor or logarithmic tick.
            /// </summary>
            private string label;
            /// <summary>
            /// Offset along the scale, from 0 to the scale length.
            /// </summary>
            private float position;

            #endregion Private Members

            #region Public Properties

            /// <summary>
            /// Gets or sets the label.
            /// </summary>
            /// <value>The label.</value>
            public string Label
            {
                get => label;
                set => label = value;
            }

            /// <summary>
            /// Gets or sets the position.
            /// </summary>
            /// <value>The position.</value>
            public float Position
            {
                get => position;
                set => position = value;
            }

            #endregion Public Properties

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="Tick"/> struct.
            /// </summary>
            /// <param name="aLabel">A label.</param>
            /// <param name="aPositon">A positon.</param>
            public Tick(string aLabel, float aPositon)
            {
                label = aLabel;
                position = aPositon;
            }

            #endregion Constructors

            #region Public Methods

            /// <summary>
            /// Prints it as a human readable string.
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return ObjectInfo.ToString(this);
            }

            #endregion
        }

        #endregion Tick Struct
    }
}
