// Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment, which Mono's
// System.Deployment lacks: the program counts as network-deployed only when the environment
// setting JALSARIX_ACTIVATION_URL names the URL it was launched from. Compiled into the GUI.
using System;

namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private static readonly string ActivationUrl = Environment.GetEnvironmentVariable("JALSARIX_ACTIVATION_URL");

        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return !string.IsNullOrEmpty(ActivationUrl); }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get
            {
                if (!IsNetworkDeployed)
                {
                    throw new InvalidOperationException("The application is not network deployed.");
                }
                return new ApplicationDeployment();
            }
        }

        public Uri ActivationUri
        {
            get { return new Uri(ActivationUrl); }
        }
    }
}
