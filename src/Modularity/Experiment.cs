/*
 * Turns experiment strings into one analysis's values for the open constants, and formats them
 * back. Parse checks each string against the model's open constants and converts values with the
 * given culture. It reports every problem through the error handler instead of stopping at the
 * first, and returns null if there was any. ToString always formats in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Modularity
{
    /// <summary>
    /// The values of a model's open constants for one analysis.
    /// </summary>
    public sealed class Experiment
    {
        private readonly Dictionary<string, object> constants = new Dictionary<string, object>();

        public IDictionary<string, object> Constants
        {
            get { return constants; }
        }

        /// <summary>
        /// Reads each string "NAME=VALUE, ..." into an experiment that gives every open constant a
        /// value of its type. Errors are reported and give null.
        /// </summary>
        public static Experiment[] Parse(IDictionary<string, Type> openConstants, string[] strings, CultureInfo culture, IErrorHandler errors)
        {
            var ok = true;
            var experiments = new List<Experiment>();
            // Without strings, one empty experiment is parsed. A model without open constants
            // therefore still gets one experiment, and a model with open constants gets one error
            // per missing constant.
            foreach (var text in strings ?? new[] { "" })
            {
                var experiment = new Experiment();
                // Empty entries are dropped, so "N=3, , K=2" gives two assignments.
                foreach (var assignment in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The split happens at the first "=" only. An assignment without "=" has no
                    // parts[1], and the resulting exception is caught below as a bad value.
                    var parts = assignment.Split('=', 2, StringSplitOptions.TrimEntries);
                    Type type;
                    if (!openConstants.TryGetValue(parts[0], out type))
                    {
                        errors.ReportError("Experiment \"" + text + "\": unknown constant \"" + parts[0] + "\".");
                        ok = false;
                        continue;
                    }
                    try
                    {
                        experiment.constants[parts[0]] = Convert.ChangeType(parts[1], type, culture);
                    }
                    catch (Exception)
                    {
                        // Storing null makes the constant count as given, so it is not reported
                        // again as missing.
                        experiment.constants[parts[0]] = null;
                        errors.ReportError("Experiment \"" + text + "\": bad value for constant \"" + parts[0] + "\".");
                        ok = false;
                    }
                }
                foreach (var name in openConstants.Keys.Where(name => !experiment.constants.ContainsKey(name)))
                {
                    errors.ReportError("Experiment \"" + text + "\": no value for constant \"" + name + "\".");
                    ok = false;
                }
                // The experiment is kept even after errors so that every string gets checked. A
                // name assigned twice keeps its last value.
                experiments.Add(experiment);
            }
            return ok ? experiments.ToArray() : null;
        }

        public override string ToString()
        {
            return string.Join(", ", constants.Select(constant => constant.Key + "=" + Convert.ToString(constant.Value, CultureInfo.InvariantCulture)));
        }
    }
}
