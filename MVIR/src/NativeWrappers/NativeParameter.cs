/*
 * Holds the tuning settings that are passed by value to the native optimizer. ToString renders
 * some of them as a text listing in which each value sits on the line after a heading that starts
 * with "# ". StepCount, the three NoEstimate flags and OutputFolderPath are left out of that
 * listing. The flag fields are ints, not bools.
 */
using MVIR.NativeWrappers;
using System.Linq;
using System.Text;

namespace MVIR.NativeWrappers
{
    public struct NativeParameter
    {
        public int Thread;

        public double AreaThreshold;

        public double RatioThreshold;

        public int StepCount;

        public int StepReVisibility;

        public int StepReNormal;

        public double FunctionThreshold;

        public double GradientThreshold;

        public double ParameterThreshold;

        public double RenderingLoss;

        public double GSWeight;

        public double GSK;

        public double PSWeight;

        public double PSKI;

        public double PSKC;

        public int StepIteration;

        public double StepModifier;

        public int IsFixedIllumination;

        public int IsFullIllumination;

        public int NoEstimateIllumination;

        public int NoEstimateReflectance;

        public int NoEstimateDisplacement;

        public string OutputFolderPath;

        /// <summary>
        /// Each setting is written as a heading, a line break, the value and another line break, so
        /// every setting takes exactly two lines and the text ends with a newline. For example,
        /// Thread = 4 becomes "# Thread Number" followed by "4" on the next line. Doubles go
        /// through Append's default formatting, which follows the current culture, so 0.5 can print
        /// as 0,5 under some cultures.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The headings do not follow the field declaration order. StepIteration,
            // StepReVisibility, StepReNormal and StepModifier come after PSKC, and the two
            // illumination flags come last.
            sb.Append("# Thread Number");
            sb.AppendLine();
            sb.Append(this.Thread);
            sb.AppendLine();
            sb.Append("# Area Threshold");
            sb.AppendLine();
            sb.Append(this.AreaThreshold);
            sb.AppendLine();
            sb.Append("# Ratio Threshold");
            sb.AppendLine();
            sb.Append(this.RatioThreshold);
            sb.AppendLine();
            sb.Append("# FunctionThreshold");
            sb.AppendLine();
            sb.Append(this.FunctionThreshold);
            sb.AppendLine();
            sb.Append("# GradientThreshold");
            sb.AppendLine();
            sb.Append(this.GradientThreshold);
            sb.AppendLine();
            sb.Append("# ParameterThreshold");
            sb.AppendLine();
            sb.Append(this.ParameterThreshold);
            sb.AppendLine();
            sb.Append("# RenderingLoss");
            sb.AppendLine();
            sb.Append(this.RenderingLoss);
            sb.AppendLine();
            sb.Append("# GSWeight");
            sb.AppendLine();
            sb.Append(this.GSWeight);
            sb.AppendLine();
            sb.Append("# GSK");
            sb.AppendLine();
            sb.Append(this.GSK);
            sb.AppendLine();
            sb.Append("# PSWeight");
            sb.AppendLine();
            sb.Append(this.PSWeight);
            sb.AppendLine();
            sb.Append("# PSKI");
            sb.AppendLine();
            sb.Append(this.PSKI);
            sb.AppendLine();
            sb.Append("# PSKC");
            sb.AppendLine();
            sb.Append(this.PSKC);
            sb.AppendLine();
            sb.Append("# StepIteration");
            sb.AppendLine();
            sb.Append(this.StepIteration);
            sb.AppendLine();
            sb.Append("# StepReVisibility");
            sb.AppendLine();
            sb.Append(this.StepReVisibility);
            sb.AppendLine();
            sb.Append("# StepReNormal");
            sb.AppendLine();
            sb.Append(this.StepReNormal);
            sb.AppendLine();
            sb.Append("# StepModifier");
            sb.AppendLine();
            sb.Append(this.StepModifier);
            sb.AppendLine();
            // The flags print as raw integers rather than as true or false.
            sb.Append("# IsFixedIllumination");
            sb.AppendLine();
            sb.Append(this.IsFixedIllumination);
            sb.AppendLine();
            sb.Append("# IsFullIllumination");
            sb.AppendLine();
            sb.Append(this.IsFullIllumination);
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
