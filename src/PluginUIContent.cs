/*
 * Holds the plug-in's action captions and error messages as constants. The tests compare group
 * captions and logged errors against these same constants, so a changed text stays in step with
 * them.
 */
namespace TalvoNix.Model.Client.Plugin
{
    // The captions and error texts that the plug-in shows.
    public static class PluginUIContent
    {
        public const string ActionCaptionModelConnector = "Model Connector";
        public const string ActionCaptionToggleSelectInModel = "Select In Model";
        public const string ActionCaptionToggleSelectInModelFrameSelected = "Frame Selected";
        public const string ActionCaptionSyncModelQuantities = "Sync Model Quantities";
        public const string ActionCaptionPopulateModelCBS = "Populate Model CBS";
        public const string ErrorCannotConnectToModel = "Cannot connect to the model.";
        public const string ErrorTimeoutConnectingToModel = "Timed out connecting to the model.";
    }
}
