// Stand-in for ClickOnce (System.Deployment.Application), which these machines lack: nothing here
// is deployed by ClickOnce, so IsNetworkDeployed is false and CurrentDeployment throws as it does
// when not deployed. The other types hold only what compiling the update check needs.
using System;
using System.ComponentModel;

namespace System.Deployment.Application
{
    /// <summary>
    /// Members that would reach a deployment throw InvalidDeploymentException, UpdateAsyncCancel
    /// does nothing, the other properties keep their defaults, and neither event is ever raised.
    /// </summary>
    public delegate void DeploymentProgressChangedEventHandler(object sender, DeploymentProgressChangedEventArgs e);

    public class DeploymentException : SystemException
    {
        public DeploymentException(string message) : base(message) { }
    }

    public class InvalidDeploymentException : DeploymentException
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }

    public class DeploymentDownloadException : DeploymentException
    {
        public DeploymentDownloadException(string message) : base(message) { }
    }

    public class TrustNotGrantedException : DeploymentException
    {
        public TrustNotGrantedException(string message) : base(message) { }
    }

    public class DeploymentProgressChangedEventArgs : ProgressChangedEventArgs
    {
        private DeploymentProgressChangedEventArgs() : base(0, null) { }

        public long BytesCompleted { get; }
        public long BytesTotal { get; }
    }

    public class UpdateCheckInfo
    {
        private UpdateCheckInfo() { }

        public bool UpdateAvailable { get; }
        public Version AvailableVersion { get; }
    }

    public sealed class ApplicationDeployment
    {
        private ApplicationDeployment() { }

        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public event DeploymentProgressChangedEventHandler UpdateProgressChanged;
        public event AsyncCompletedEventHandler UpdateCompleted;

        public Version CurrentVersion { get; }
        public string UpdatedApplicationFullName { get; }
        public Uri UpdateLocation { get; }

        public UpdateCheckInfo CheckForDetailedUpdate()
        {
            throw new InvalidDeploymentException("Application identity is not set.");
        }

        public void UpdateAsync()
        {
            throw new InvalidDeploymentException("Application identity is not set.");
        }

        public void UpdateAsyncCancel() { }
    }
}
