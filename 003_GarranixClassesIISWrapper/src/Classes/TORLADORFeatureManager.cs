/*
 * Enables Windows optional features and reads their state by running dism through
 * Tools.RunProcess. InstallFeatures enables each name in turn together with its parent features
 * and without a restart. It logs every outcome and reports through rebootRequired whether any
 * feature asked for a restart. GetFeature turns dism's feature info output into a TORLADORFeature.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garranix.Classes
{
    public enum FeatureStatus
    {
        Disabled,
        Enabled
    }

    public class TORLADORFeature
    {
        public TORLADORFeature(FeatureStatus installState)
        {
            InstallState = installState;
        }

        public FeatureStatus InstallState { get; private set; }
    }

    /// <summary>
    /// Windows features, through dism.
    /// </summary>
    public static class TORLADORFeatureManager
    {
        public static void InstallFeatures(List<string> features, out bool rebootRequired)
        {
            // The flag is reset first, so it reflects only this call.
            rebootRequired = false;
            foreach (var sFeature in features)
            {
                int nExitCode;
                IIS.Wrapper.Tools.RunProcess("dism", "/online /enable-feature /featurename:" + sFeature + " /all /norestart", out nExitCode);
                // 3010: enabled, but only once Windows restarts.
                if (nExitCode == 3010)
                    rebootRequired = true;
                // A failure is logged and the loop goes on with the next feature; nothing is
                // thrown.
                if (nExitCode == 0 || nExitCode == 3010)
                    TheLog.WriteLine("Enabled feature '{0}'", sFeature);
                else
                    TheLog.WriteLine(LogType.Error, "Enabling feature '{0}' failed with exit code {1}", sFeature, nExitCode);
            }
        }

        /// <summary>
        /// Returns null for a feature that dism does not know.
        /// </summary>
        public static TORLADORFeature GetFeature(string sName)
        {
            int nExitCode;
            var sInfo = IIS.Wrapper.Tools.RunProcess("dism", "/online /get-featureinfo /featurename:" + sName, out nExitCode);
            // A nonzero exit code, for any reason, is treated as an unknown feature.
            if (nExitCode != 0) return null;

            // With Multiline, the pattern matches one whole line. Any other state, such as a
            // pending one, counts as Disabled.
            var bEnabled = Regex.IsMatch(sInfo, @"^State : Enabled\s*$", RegexOptions.Multiline);
            return new TORLADORFeature(bEnabled ? FeatureStatus.Enabled : FeatureStatus.Disabled);
        }
    }
}
