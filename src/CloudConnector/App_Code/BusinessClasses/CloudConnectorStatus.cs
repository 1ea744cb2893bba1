/*
 * Names the states the connector reports and the actions it starts. These cover internet, web
 * service and cloud connection, program and PBM version checks, PhotonMaster and PBM connection,
 * PBM updates and DFU mode, and the progress of an export.
 */
namespace CloudConnector.App_Code.BusinessClasses
{
    /// <summary>
    /// What MainForm.setStatus shows or starts.
    /// </summary>
    public enum CloudConnectorStatus
    {
        StartService,
        InternetConnectionOK,
        ConnectionOK,
        NoInternet,
        Disconnected,
        NoWebService,
        CloudConnectionTimeout,
        UserNotAuthenticated,
        NewVersionCloudConnector,
        NoNewVersionCloudConnector,
        NewVersionPBM,
        NoNewVersionPBM,
        displayCCUpdateAvailable,
        displayPBMUpdateAvailable,
        PhotonMasterConnected,
        PhotonMasterNotConnected,
        PBMConnected,
        PBMNotConnected,
        PBMRefreshNotConnected,
        PBMUpdateSucceeded,
        PBMUpdateReverted,
        PBMInDFUMode,
        ExportNotStarted,
        ExportInProgress,
        ExportCompleted,
        ExportNotCompleted,
        ExportCancelled
    }
}
