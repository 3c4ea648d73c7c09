/*
 * Connects the cost-item register to a model server over HTTP. On load it hooks a static focus
 * event, registers five actions under the cost-item Tools action, and adds four ribbon buttons
 * that point at those actions. While select-in-model is on, each grid selection change in a
 * tracked dialog sends one SELECT TAG request per selected cost item and per descendant. The sync
 * action fetches quantities from the model, shows them in a form, and writes the checked ones back
 * as take-off quantities; the populate action sends the selected items with their ancestors and
 * descendants as CREATE DTO requests. The two toggle flags are shared by every tracked dialog and
 * every handler, and all requests are plain-text POSTs built by PrepareAndSendWebRequest.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.Utils;

using TalvoNix.PluginServices;
using TalvoNix.CostItemServices;
using TalvoNix.JobServices;
using TalvoNix.SecurityServices;
using TalvoNix.SecurityServices.ActionSettingChecker;
using TalvoNix.UserInterface;
using TalvoNix.UtilityServices;
using TalvoNix.UtilityServices.Configuration;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.Model.Client.Plugin.GUI;

using Action = TalvoNix.SecurityServices.Action;

namespace TalvoNix.Model.Client.Plugin
{
    /// <summary>
    /// Holds plugin-wide state: the two toggle flags and the set of register dialogs whose events
    /// are hooked. It is the single place that talks to the model server.
    /// </summary>
    public class ModelClientPluginLoader : IPlugin
    {

        /// <summary>
        /// Host and port that every request in this class is sent to; it is passed as hostStr and
        /// becomes part of the request URI.
        /// </summary>
        const string ModelHost = "localhost:8084";
        const string GridControlName = "gridCostItems";

        /// <summary>
        /// Attempt limit shared by the request methods with a retry loop. Only a KeepAliveFailure
        /// leads to another attempt; with 3, three keep-alive failures in a row end the loop and
        /// return the last of them.
        /// </summary>
        const int MaxTriesOnKeepAliveFailure = 3;

        /// <summary>
        /// One flag for the whole plugin, not per dialog: toggling it in one register affects
        /// selection forwarding from every tracked dialog.
        /// </summary>
        bool mIsSelectInModelEnabled;
        /// <summary>
        /// Sent as the FrameSelected line of each SELECT TAG request.
        /// </summary>
        bool mIsSelectInModelFrameSelected;
        /// <summary>
        /// Dialogs that already have the selection and dispose handlers attached. Checking it
        /// before subscribing keeps repeated focus events from attaching the same handler twice;
        /// entries are removed when the dialog is about to dispose.
        /// </summary>
        HashSet<CostItemRegisterDialog> mDialogs = new HashSet<CostItemRegisterDialog>();

        public ModelClientPluginLoader()
        {
        }

        void IPlugin.Load()
        {
            // AnyGotFocus is raised for any form, so dialogs are hooked lazily the first time they
            // gain focus instead of at creation.
            HDBaseForm.AnyGotFocus += HandleAnyGotFocus;
            // The ribbon buttons added next refer to these actions only by the ActionID strings
            // registered here.
            AddActions();
            AddRibbonLayout();
        }

        private void AddActions()
        {
            // Add Model Connector actions here
            Type parentConsumer = typeof(CostItemFactoryActionConsumer);
            // All new actions hang under the existing Tools action of the cost-item consumer, with
            // modelConnector as their shared submenu.
            Action parentRootAction = ActionRepository.Instance.GetAction(parentConsumer, "Tools");

            Action modelConnector = ActionRepository.Instance.Add(
                parentConsumer
                , ActionID.ModelConnector
                , parentRootAction
                , InterfaceFlags.MenuItem | InterfaceFlags.Button
                , InterfacePriority.Medium, PluginUIContent.ActionCaptionModelConnector, "ModelIcon.svg");

            // toggle select in model action
            Action toggleSelectInModel = ActionRepository.Instance.Add(
                parentConsumer,
                ActionID.ToggleSelectInModel,
                modelConnector,
                InterfaceFlags.MenuItem | InterfaceFlags.Button,
                InterfacePriority.Low,
                PluginUIContent.ActionCaptionToggleSelectInModel);

            toggleSelectInModel.ToolBarIndex = -99.0f; // keep at front of this toolbar

            toggleSelectInModel.ExecuteHandler += HandleToggleSelectInModel;
            // This handler does not set e.Setting, so the action stays enabled; it only mirrors
            // mIsSelectInModelEnabled into the button's checked state each time availability is
            // refreshed.
            toggleSelectInModel.CustomIsEnabledHandler += (object o, ActionSettingEventArgs e) =>
            {
                ((HDBaseForm)e.ActionEventArgs.ParentForm).ActionManager.SetCheckStatus(
                     e.Action.Identifier, mIsSelectInModelEnabled);
            };

            Action toggleSelectInModelFrameSelected = ActionRepository.Instance.Add(
                parentConsumer,
                ActionID.ToggleSelectInModelFrameSelected,
                modelConnector,
                InterfaceFlags.MenuItem | InterfaceFlags.Button,
                InterfacePriority.Low,
                PluginUIContent.ActionCaptionToggleSelectInModelFrameSelected);

            toggleSelectInModelFrameSelected.ExecuteHandler += HandleToggleSelectInModelFrameSelected;
            // Same pattern as above, mirroring mIsSelectInModelFrameSelected into the checked
            // state.
            toggleSelectInModelFrameSelected.CustomIsEnabledHandler += (object o, ActionSettingEventArgs e) =>
            {
                ((HDBaseForm)e.ActionEventArgs.ParentForm).ActionManager.SetCheckStatus(
                     e.Action.Identifier, mIsSelectInModelFrameSelected);
            };

            Action syncQuantities = ActionRepository.Instance.Add(
                parentConsumer,
                ActionID.SyncModelQuantities,
                modelConnector,
                InterfaceFlags.MenuItem | InterfaceFlags.Button,
                InterfacePriority.Low,
                PluginUIContent.ActionCaptionSyncModelQuantities,
                Keys.None,
                "ModelClientPluginSync.svg");

            syncQuantities.ExecuteHandler += HandleSyncModelQuantities;

            Action populateModelCBS = ActionRepository.Instance.Add(
                parentConsumer,
                ActionID.PopulateModelCBS,
                modelConnector,
                InterfaceFlags.MenuItem | InterfaceFlags.Button | InterfaceFlags.AlwaysShowLabel,
                InterfacePriority.Low,
                PluginUIContent.ActionCaptionPopulateModelCBS,
                Keys.None,
                "Export.svg");

            populateModelCBS.ExecuteHandler += HandlePopulateModelCBS;
            // Enables populate only when the register has a selection; see
            // HandleIsPopulateModelCbsEnabled.
            populateModelCBS.CustomIsEnabledHandler += HandleIsPopulateModelCbsEnabled;            
        }

        private void AddRibbonLayout()
        {
            Type costItemRegisterType = typeof(CostItemRegisterDialog);
            
            // Buttons go on the existing rpAction2 page. An existing grpModelConnector group is
            // reused, so the group is not added a second time.
            RibbonPageInfo rpage = RibbonUtil.FindPage(costItemRegisterType, "rpAction2");
            RibbonGroupInfo group = RibbonUtil.FindGroup(costItemRegisterType, "grpModelConnector");

            if (group == null)
                group = RibbonUtil.AddGroup(rpage, "grpModelConnector", PluginUIContent.ActionCaptionModelConnector);

            // The two toggles are check buttons so their pressed state can show the flags set by
            // the CustomIsEnabledHandler delegates; sync and populate are plain buttons.
            RibbonUtil.AddButton(group, "btnToggleSelectInModel", ActionID.ToggleSelectInModel, PluginUIContent.ActionCaptionToggleSelectInModel, IconSize.Large, null, ControlType.CheckButton, true, false);
            RibbonUtil.AddButton(group, "btnToggleSelectInModelFrameSelected", ActionID.ToggleSelectInModelFrameSelected, PluginUIContent.ActionCaptionToggleSelectInModelFrameSelected, IconSize.Large, null, ControlType.CheckButton, true, false);
            RibbonUtil.AddButton(group, "btnSyncModelQuantities", ActionID.SyncModelQuantities, PluginUIContent.ActionCaptionSyncModelQuantities, IconSize.Large, null, ControlType.Button, true, true);
            RibbonUtil.AddButton(group, "btnPopulateModelCBS", ActionID.PopulateModelCBS, PluginUIContent.ActionCaptionPopulateModelCBS, IconSize.Large, null, ControlType.Button, true, false);
        }
        // Add handler for HDBaseForm.AnyGotFocus event.
        //      IF sender is not a CostItemRegisterDialog
        //      THEN return
        //      ELSE CostItemRegisterDialog.GridView.SelectionChanged handler
        //              IF selection mode is not acive AND dialog is no in our dictionary
        //              THEN add CostItemRegisterDialog.GridView.SelectionChanged handler
        //                       add dialog to our dictionary
        //      
        private void HandleAnyGotFocus(object sender, EventArgs e)
        {
            CostItemRegisterDialog dialog = sender as CostItemRegisterDialog;
            // A dialog in selection mode is skipped without being recorded, so it is checked again
            // the next time it gains focus.
            if (dialog == null || dialog.IsSelectionModeActive || mDialogs.Contains(dialog))
                return;
            dialog.GridView.SelectionChanged += HandleSelectionChanged;
            // The dispose hook lets HandleDialogBeforeDispose detach the handler and drop the
            // dialog from mDialogs.
            dialog.AboutToDispose += HandleDialogBeforeDispose;
            mDialogs.Add(dialog);
        }

        // Handle CostItemRegisterDialog.AboutToDispose event notification.
        //      Remove CostItemRegisterDialog.GridView.SelectionChanged handler.
        //      Remove handler for CostItemRegisterDialog.AboutToDispose event.
        //      Remove dialog from our dictionary
        private void HandleDialogBeforeDispose(object sender, EventArgs e)
        {
            // Direct cast: this handler is only ever attached to CostItemRegisterDialog instances
            // in HandleAnyGotFocus.
            CostItemRegisterDialog dialog = (CostItemRegisterDialog)sender;
            dialog.GridView.SelectionChanged -= HandleSelectionChanged;
            dialog.AboutToDispose -= HandleDialogBeforeDispose;
            // Removing the entry lets mDialogs stop holding on to the disposed dialog.
            mDialogs.Remove(dialog);
        }

        // Handle selection change notification.
        //      IF selected objects include a CostItem business object AND Select In Model is enbled
        //      THEN select all of them in model
        //      ELSE nop
        private void HandleSelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
        {
            // When the toggle is off, selection changes are ignored entirely and no requests are
            // sent.
            if (!mIsSelectInModelEnabled)
                return;

            GridViewEx gridView = sender as GridViewEx;
            if (gridView == null)
                return;

            // Selected rows come from the grid control, not from the event args, so the whole
            // current selection is resent on every change.
            IEditableObject[] selectedObjects = gridView.GridControlEx.GetSelectedRows();
            if (selectedObjects == null)
                return;

            // Only the first top-level item clears the model's previous selection; the rest add to
            // it. With three selected items, the first request clears and the next two, plus all
            // descendants, accumulate.
            bool clearPrevious = true;
            // OfType skips any selected row that is not a CostItem.
            foreach (CostItem ci in selectedObjects.OfType<CostItem>())
            {
                SelectCostItemInModel(ci, clearPrevious);
                clearPrevious = false;
            }
        }

        /// <summary>
        /// Recursively selects a cost item and then its descendants depth-first, one HTTP request
        /// per item. A failed request is only logged, and the recursion continues with the
        /// children.
        /// </summary>
        private void SelectCostItemInModel(CostItem ci, bool clearPrevious)
        {
            // The model is matched on a tag named CBS whose value is the item's WbsCode.
            TagNameValuePair tag = new TagNameValuePair("CBS", ci.WbsCode);
            ExternalRequestHelperResult result 
                = RequestSelectTag(tag, ModelHost, Guid.Empty.ToString(), mIsSelectInModelFrameSelected, clearPrevious, Guid.Empty, Guid.Empty);

            if (!result.Success)
                LogManager.Log(Level.Error, result.ErrorMessage);

            // Children always pass false so they add to the selection that their parent's request
            // may have cleared.
            foreach (CostItem child in ci.ChildCostItems)
                SelectCostItemInModel(child, false);
        }

        /// <summary>
        /// Interns tag names and tag values into integer codes kept in static maps shared by all
        /// instances and guarded by one lock. Codes are handed out densely from 0 in order of first
        /// use, so equal strings always get the same code, and Equals and GetHashCode compare codes
        /// instead of strings. The maps only grow; no code is ever removed.
        /// </summary>
        public class TagNameValuePair
        {
            /// <summary>
            /// Reverse maps from code back to string, filled in step with the string-to-code maps.
            /// </summary>
            static Dictionary<int, string> mTagNameCodeToStringMap = new Dictionary<int, string>();
            static Dictionary<int, string> mTagValueCodeToStringMap = new Dictionary<int, string>();

            static Dictionary<string, int> mTagNameStringToCodeMap = new Dictionary<string, int>();
            static Dictionary<string, int> mTagValueStringToCodeMap = new Dictionary<string, int>();

            /// <summary>
            /// Guards all four maps; every read and write of them takes this lock.
            /// </summary>
            static object mMapMutex = new object();
        
            /// <summary>
            /// The public setters allow codes outside the assigned range, which is why the getters
            /// check bounds.
            /// </summary>
            public int TagNameLookupCode { get; set; }
            public int TagValueLookupCode { get; set; }
            public static readonly TagNameValuePair NullTag = new TagNameValuePair();

            public TagNameValuePair(string tagName, string tagValue)
            {
                SetTagName(tagName);
                SetTagValue(tagValue);
            }

            public TagNameValuePair()
            {
                SetTagName(string.Empty);
                SetTagValue(string.Empty);
            }

            public string TagName
            {
                get
                {
                    lock (mMapMutex)
                    {
                        // Codes are dense, so any code from 0 to Count-1 has an entry; anything
                        // else, such as -1 set through the public setter, yields "ERROR" instead
                        // of throwing.
                        if (TagNameLookupCode < 0 || TagNameLookupCode >= mTagNameCodeToStringMap.Count)
                            return "ERROR";

                        return mTagNameCodeToStringMap[TagNameLookupCode];
                    }                    
                }
            }

            public string TagValue
            {
                get
                {
                    lock (mMapMutex)
                    {
                        // Same bounds rule as TagName, applied to the value map.
                        if (TagValueLookupCode < 0 || TagValueLookupCode >= mTagValueCodeToStringMap.Count)
                            return "ERROR";

                        return mTagValueCodeToStringMap[TagValueLookupCode];
                    }                    
                }
            }

            private void SetTagName(string tagName)
            {
                lock (mMapMutex)
                {
                    // A new string gets the current count as its code, so the first name ever
                    // stored gets 0 and the next new one gets 1. An already-known string keeps its
                    // original code.
                    if (!mTagNameStringToCodeMap.ContainsKey(tagName))
                    {
                        int newcode = mTagNameStringToCodeMap.Count;
                        mTagNameStringToCodeMap[tagName] = newcode;
                        mTagNameCodeToStringMap[newcode] = tagName;
                    }

                    TagNameLookupCode = mTagNameStringToCodeMap[tagName];
                }
            }

            private void SetTagValue(string tagValue)
            {
                lock(mMapMutex) 
                {
                    // Value codes are numbered independently of name codes, so the same number can
                    // stand for different strings in the two maps.
                    if (!mTagValueStringToCodeMap.ContainsKey(tagValue))
                    {
                        int newcode = mTagValueStringToCodeMap.Count;
                        mTagValueStringToCodeMap[tagValue] = newcode;
                        mTagValueCodeToStringMap[newcode] = tagValue;
                    }

                    TagValueLookupCode = mTagValueStringToCodeMap[tagValue];
                }
            }

            /// <summary>
            /// Equality by codes is equivalent to equality of the strings, because interning gives
            /// each distinct string exactly one code.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (!(obj is TagNameValuePair))
                    return false;

                TagNameValuePair testObject = obj as TagNameValuePair;
                if (this.TagNameLookupCode != testObject.TagNameLookupCode)
                    return false;

                if (this.TagValueLookupCode != testObject.TagValueLookupCode)
                    return false;

                return true;
            }

            public override int GetHashCode()
            {
                // Combines the two codes with XOR. Equal pairs have equal codes, so the hash is
                // consistent with Equals.
                return this.TagNameLookupCode ^ this.TagValueLookupCode;
            }

            public override string ToString()
            {
                // Produces text such as "[CBS | 1.2]", reading both strings through the
                // bounds-checked getters.
                return string.Format("[{0} | {1}]", TagName, TagValue);
            }
        }

        // Bundles an ExternalRequest response in a single object.
        public class ExternalRequestHelperResult
        {
            /// <summary>
            /// Immutable outcome of one request. The failure factories below always leave Response
            /// empty and put the reason in ErrorMessage.
            /// </summary>
            public ExternalRequestHelperResult(bool success, string response, string errorMessage)
            {
                Success = success;
                Response = response;
                ErrorMessage = errorMessage;
            }

            public bool Success { get; }
            public string Response { get; }
            public string ErrorMessage { get; }

            public static ExternalRequestHelperResult NoError(string response)
            {
                return new ExternalRequestHelperResult(true, response, string.Empty);
            }

            /// <summary>
            /// Used when the server could not be reached at all (ConnectFailure).
            /// </summary>
            public static ExternalRequestHelperResult Error_NoContact()
            {
                return new ExternalRequestHelperResult(false, string.Empty, PluginUIContent.ErrorCannotConnectToModel);
            }

            public static ExternalRequestHelperResult Error_Timeout()
            {
                return new ExternalRequestHelperResult(false, string.Empty, PluginUIContent.ErrorTimeoutConnectingToModel);
            }

            public static ExternalRequestHelperResult Error(string errorMessage)
            {
                return new ExternalRequestHelperResult(false, string.Empty, errorMessage);
            }

            /// <summary>
            /// Uses the exception's Message, so it needs a non-null exception.
            /// </summary>
            public static ExternalRequestHelperResult Error_Exception(Exception ex)
            {
                return new ExternalRequestHelperResult(false, string.Empty, ex.Message);
            }
        }

        // Sends ExternalRequest with SELECT TAG command, TAG & VALUE from tag parameter.
        // Retries the request when the connection fails with a keep-alive failure.
        // The request is sent to the given host with the given SessionId.
        private ExternalRequestHelperResult RequestSelectTag(
            TagNameValuePair tag,
            string hostStr,
            string sessionIdStr,
            bool frameSelected,
            bool clearPreviousSelection,
            Guid projectId,
            Guid projectVersion)
        {
            // Calculate the command text and encode it.
            StringBuilder sb = new StringBuilder();
            // The body is line-oriented: a command line followed by key=value lines, each ended by
            // AppendLine's newline.
            sb.AppendLine("SELECT TAG");
            sb.AppendLine("ProjectId={" + projectId.ToString() + "}");
            sb.AppendLine("VersionId={" + projectVersion.ToString() + "}");
            if (frameSelected)
                sb.AppendLine("FrameSelected=true");
            else
                sb.AppendLine("FrameSelected=false");
            if (clearPreviousSelection)
                sb.AppendLine("ClearPreviousSelection=true");
            else
                sb.AppendLine("ClearPreviousSelection=false");

            // ClearSelectionOnMissingTag follows the same flag as ClearPreviousSelection.
            sb.AppendLine("ClearSelectionOnMissingTag=" + (clearPreviousSelection ? "true" : "false"));

            sb.Append("tagName=");
            sb.AppendLine(tag.TagName);
            sb.Append("tagValue=");
            sb.AppendLine(tag.TagValue);

            UTF8Encoding encoding = new UTF8Encoding();
            string requestString = sb.ToString();
            // The body is encoded once and the same bytes are reused on every attempt.
            byte[] postBytes = encoding.GetBytes(requestString);

            int tryCount = 0;
            Exception retryException = null;
            // Post-increment means the body runs while tryCount is 0, 1 and 2, giving three
            // attempts when MaxTriesOnKeepAliveFailure is 3.
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                // Prepare the HTTPWebRequest.
                try
                {
                    // A fresh HttpWebRequest is built on each attempt, since a request object
                    // cannot be sent twice. Each attempt also gets a new MessageId.
                    HttpWebRequest request = PrepareAndSendWebRequest(hostStr, sessionIdStr, postBytes);

                    // Collect the response content.
                    HttpWebResponse response;
                    string responseText;
                    // GetResponse throws WebException for non-success HTTP statuses; those end up
                    // in the catch below and are returned through Error_Exception without a retry.
                    using (response = (HttpWebResponse)request.GetResponse())
                    {
                        var sr = new StreamReader(response.GetResponseStream());
                        responseText = sr.ReadToEnd();
                        response.Close();
                    }

                    // Return the operation result.
                    if (!responseText.StartsWith("OK"))
                        return ExternalRequestHelperResult.Error(responseText);

                    return ExternalRequestHelperResult.NoError(responseText);
                }
                catch (WebException ex)
                {
                    // Connect failures and timeouts are returned at once, without retrying.
                    if (ex.Status == WebExceptionStatus.ConnectFailure)
                        return ExternalRequestHelperResult.Error_NoContact();

                    if (ex.Status == WebExceptionStatus.Timeout)
                        return ExternalRequestHelperResult.Error_Timeout();

                    // At this point we might have to retry, but not for any exception except KeepAliveFailure exception.
                    if (ex.Status.Equals(WebExceptionStatus.KeepAliveFailure))                    
                        retryException = ex;                    
                    else
                        return ExternalRequestHelperResult.Error_Exception(ex);
                }
                catch (Exception ex)
                {
                    // Any other exception, for example from reading the stream, ends the request
                    // with its message.
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            // Reached only when every attempt failed with a keep-alive failure, so retryException
            // holds the last of those exceptions.
            return ExternalRequestHelperResult.Error_Exception(retryException);
        }

        // Retrieves a list of paths of ModelObjects currently seleceted in the webserver.
        // Does not require Project or Version Ids.
        // Synchronous because the request is expected end quickly. 
        // Quickly may be a false assumption for very large, complex models.
        private ExternalRequestHelperResult RequestGetSelectedTags(
            string hostStr,
            string sessionIdStr)
        {
            // Calculate the command text and encode it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GET SELECTED TAGS");

            ASCIIEncoding encoding = new ASCIIEncoding();
            string requestString = sb.ToString();
            byte[] postBytes = encoding.GetBytes(requestString);

            // Prepare the HTTPWebRequest.
            try
            {
                HttpWebRequest request = PrepareAndSendWebRequest(hostStr, sessionIdStr, postBytes);

                // Collect the response content.
                HttpWebResponse response;
                string responseText;
                using (response = (HttpWebResponse)request.GetResponse())
                {
                    var sr = new StreamReader(response.GetResponseStream());
                    responseText = sr.ReadToEnd();
                    response.Close();
                }

                return ExternalRequestHelperResult.NoError(responseText);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                    return ExternalRequestHelperResult.Error_NoContact();

                if (ex.Status == WebExceptionStatus.Timeout)
                    return ExternalRequestHelperResult.Error_Timeout();

                return ExternalRequestHelperResult.Error_Exception(ex);
            }
            catch (Exception ex)
            {
                return ExternalRequestHelperResult.Error_Exception(ex);
            }
        }

        // Sends ExternalRequest with CREATE DTO command built from the DTO parameters and,
        // for non-group items, the cost item's selector fields.
        // Retries the request when the connection fails with a keep-alive failure.
        // The request is sent to the given host with the given SessionId.
        private ExternalRequestHelperResult SendCostItemDTO(
            CostItem ci,
            string dtoName,
            string dtoDescription,
            string dtoParentName,
            bool isGroup,
            string units,
            string hostStr,
            string sessionIdStr,
            Guid projectId,
            Guid projectVersion)
        {
            // Calculate the command text and encode it.
            StringBuilder sb = new StringBuilder();
            // Same header layout as SELECT TAG, followed by DTO naming, the group flag, units and
            // optional selector lines.
            sb.AppendLine("CREATE DTO");
            sb.AppendLine("ProjectId={" + projectId.ToString() + "}");
            sb.AppendLine("VersionId={" + projectVersion.ToString() + "}");
            sb.Append("DtoName=");
            sb.AppendLine(dtoName);
            sb.Append("DtoDescription=");
            sb.AppendLine(dtoDescription);
            sb.Append("DtoParentName=");
            sb.AppendLine(dtoParentName);
            sb.Append("DtoIsGroup=");
            sb.AppendLine(isGroup ? "true" : "false");
            sb.Append("Units=");
            sb.AppendLine(units);

            // Selector lines go only on leaf DTOs that have a cost item. Group DTOs, and the root
            // call made with a null item, carry none. Each of the four fields is checked on its
            // own, so a selector name can be sent without its value.
            if (!isGroup && ci != null)
            {
                if (ci.UserDefined12 != null && ci.UserDefined12.Length > 0)
                {
                    sb.Append("Selector01Name=");
                    sb.AppendLine(ci.UserDefined12);
                }
                if (ci.UserDefined13 != null && ci.UserDefined13.Length > 0)
                {
                    sb.Append("Selector01Value=");
                    sb.AppendLine(ci.UserDefined13);
                }
                if (ci.UserDefined14 != null && ci.UserDefined14.Length > 0)
                {
                    sb.Append("Selector02Name=");
                    sb.AppendLine(ci.UserDefined14);
                }
                if (ci.UserDefined15 != null && ci.UserDefined15.Length > 0)
                {
                    sb.Append("Selector02Value=");
                    sb.AppendLine(ci.UserDefined15);
                }
            }

            // Encoding and the retry loop below follow the same rules as RequestSelectTag: three
            // attempts, and retries only on KeepAliveFailure.
            UTF8Encoding encoding = new UTF8Encoding();
            string requestString = sb.ToString();
            byte[] postBytes = encoding.GetBytes(requestString);

            int tryCount = 0;
            Exception retryException = null;
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                // Prepare the HTTPWebRequest.
                try
                {
                    HttpWebRequest request = PrepareAndSendWebRequest(hostStr, sessionIdStr, postBytes);

                    // Collect the response content.
                    HttpWebResponse response;
                    string responseText;
                    using (response = (HttpWebResponse)request.GetResponse())
                    {
                        var sr = new StreamReader(response.GetResponseStream());
                        responseText = sr.ReadToEnd();
                        response.Close();
                    }

                    // Return the operation result.
                    if (!responseText.StartsWith("OK"))
                        return ExternalRequestHelperResult.Error(responseText);


                    return ExternalRequestHelperResult.NoError(responseText);
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ConnectFailure)
                        return ExternalRequestHelperResult.Error_NoContact();

                    if (ex.Status == WebExceptionStatus.Timeout)
                        return ExternalRequestHelperResult.Error_Timeout();

                    // At this point we might have to retry, but not for any exception except KeepAliveFailure exception.
                    if (ex.Status.Equals(WebExceptionStatus.KeepAliveFailure))
                        retryException = ex;
                    else
                        return ExternalRequestHelperResult.Error_Exception(ex);
                }
                catch (Exception ex)
                {
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            // Reached only after every attempt ended in a keep-alive failure.
            return ExternalRequestHelperResult.Error_Exception(retryException);
        }

        /// <summary>
        /// Builds a POST to the ExternalRequest path on the given host and writes the body before
        /// returning. The caller only has to call GetResponse. Exceptions while opening or writing
        /// the request stream propagate to the caller's catch blocks.
        /// </summary>
        private static HttpWebRequest PrepareAndSendWebRequest(string host, string sessionId, byte[] data)
        {
            string uriStr = "http://" + host + "/" + "ExternalRequest";

            var request = (HttpWebRequest)WebRequest.Create(uriStr);
            request.Method = "POST";
            request.ContentType = "text/plain";
            // ContentLength must be set before GetRequestStream is called.
            request.ContentLength = data.Length;
            // KeepAlive is off, so each request uses its own connection.
            request.KeepAlive = false;
            request.UserAgent = "VEO-Web";
            request.Headers.Set("SessionId", sessionId);
            // A new GUID on every call, so each attempt of a retry carries its own MessageId.
            request.Headers.Set("MessageId", Guid.NewGuid().ToString());

            // The stream is closed before GetResponse, which completes the upload of the body.
            Stream outStream = request.GetRequestStream();
            outStream.Write(data, 0, data.Length);
            outStream.Close();

            // Send the http Web Request.
            return request;
        }

        private void HandleIsPopulateModelCbsEnabled(object sender, ActionSettingEventArgs e)
        {
            // disable the populate model CBS command when nothing is selected
            BusinessObjectActionEventArgs ea = (BusinessObjectActionEventArgs)e.ActionEventArgs;

            // e.Setting is the enabled state: true whenever at least one row is selected.
            e.Setting = !ea.IsEmptySelection;
        }

        private void HandleToggleSelectInModel(object sender, ActionEventArgs e)
        {
            // Flip the shared flag, then refresh availability so the CustomIsEnabledHandler
            // delegates repaint the check button.
            mIsSelectInModelEnabled = !mIsSelectInModelEnabled;
            ((HDBaseForm)e.ParentForm).ActionManager.UpdateActionAvailability();
        }

        private void HandleToggleSelectInModelFrameSelected(object sender, ActionEventArgs e)
        {
            // Same refresh path as HandleToggleSelectInModel, for the frame-selected flag.
            mIsSelectInModelFrameSelected = !mIsSelectInModelFrameSelected;
            ((HDBaseForm)e.ParentForm).ActionManager.UpdateActionAvailability();
        }

        private void HandleSyncModelQuantities(object sender, ActionEventArgs e)
        {
            // The action is registered on the cost-item consumer, so its args are
            // BusinessObjectActionEventArgs carrying the job and selection.
            BusinessObjectActionEventArgs ea = (BusinessObjectActionEventArgs)e;

            //Get a response, which is an array of strings in a single string.
            //Parse the array of strings looking for CBS and Quantity (possibly others in the future).
            //Break out the pieces into something the form can digest.
            //Display the form. 

            ExternalRequestHelperResult result = RequestQuantitiesFromModel(ModelHost, Guid.Empty.ToString());
            if (!result.Success)
            {
                LogManager.Log(Level.High | Level.Production, result.ErrorMessage);
                return;
            }
            if (!result.Response.StartsWith("OK"))
            {
                LogManager.Log(Level.High | Level.Production, "Unexpected response");
                return;
            }

            // Each row holds CBS code, description, model quantity, current take-off quantity and
            // units, in that order. Indices 0 and 2 are read again after the dialog closes.
            List<string[]> itemsToDisplay = new List<string[]>();

            const string CBS = "CBS=";
            const string QTY = "QTY=";
            const string UNITS = "Units=";

            // The reply is split on CRLF only, so lines separated by a bare LF would stay joined.
            string[] lines = result.Response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            
            // Element 0 will be the "OK"; 
            for (int lineIdx = 1; lineIdx < lines.Length;)
            {
                string cbsStr = "";
                string qtyStr = "";
                string unitsStr = "";

                // Each item needs CBS=x, QTY=x, Units=x
                // Expect 3 lines.

                string line = lines[lineIdx++];
                if (line.StartsWith(CBS))
                    cbsStr = line.Substring(CBS.Length);

                // At the end of the array, line keeps its previous value instead of indexing past
                // the end, so a trailing partial record cannot throw.
                if(lineIdx < lines.Length)
                    line = lines[lineIdx++];
                if (line.StartsWith(QTY))
                    qtyStr = line.Substring(QTY.Length);

                if (lineIdx < lines.Length)
                    line = lines[lineIdx++];
                if (line.StartsWith(UNITS))
                    unitsStr = line.Substring(UNITS.Length);

                // Records without a CBS code or a quantity are dropped; units are optional.
                if(cbsStr.Length > 0 && qtyStr.Length > 0)
                {
                    string veoQty = "";
                    string description = "";
                    // An unknown CBS code is still listed, with an empty description and an empty
                    // current quantity.
                    CostItem ci = CostItemFactory.GetFactory().GetCostItem(ea.Job, cbsStr);
                    if (ci != null)
                    {
                        veoQty = ci.TakeOffQuantity.ToString();
                        description = ci.Description;
                    }

                    itemsToDisplay.Add(new string[] { cbsStr, description, qtyStr, veoQty, unitsStr });
                }

            }
            SyncModelQuantitiesForm form = new SyncModelQuantitiesForm();
            form.Prep(itemsToDisplay);
            // Quantities are written only when the user confirms with OK.
            if(form.ShowDialog(GetForm(ea)) == DialogResult.OK)
            {
                foreach(string[] originalItem in itemsToDisplay)
                {
                    // Rows are matched back to the form by CBS code, column 0.
                    if (form.IsCostItemChecked(originalItem[0]))
                    {
                        // Scans every cost item of the job for an exact WbsCode match and uses the
                        // first one found.
                        List<CostItem> matchingCostItems = ((CostItemFactory)CostItemFactory.GetFactory())
                            .GetBusinessObjects(ea.Job)
                            .Cast<CostItem>()
                            .Where(ci => ci.WbsCode.Equals(originalItem[0])).ToList();

                        if (matchingCostItems.Count() > 0)
                        {
                            CostItem ci = matchingCostItems[0];
                            if (ci.WbsCode.Equals(originalItem[0]))
                            {
                                double modelQty = Convert.ToDouble(originalItem[2]);

                                Quantity qty = new Quantity(ci, modelQty, ViewDependentValueType.UnitsBase);
                                // The new quantity goes through the factory's column-event path as
                                // the TakeOffQuantity column, rather than being assigned to the
                                // property directly.
                                CostItemFactory.GetFactory().ProcessDataColumnEvent(
                                    ci,
                                    "TakeOffQuantity",
                                    qty,
                                    InputSource.FromBom,
                                    out _);
                            }
                        }
                        else
                        {
                            LogManager.Log(Level.High | Level.Production, "Unable to load CostItem: " + originalItem[0]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a single-line command with no project or version lines. It uses the same retry
        /// rules as RequestSelectTag, and its reply must begin with "OK" to count as success.
        /// </summary>
        private ExternalRequestHelperResult RequestQuantitiesFromModel(
            string hostStr,
            string sessionIdStr)
        {
            // Calculate the command text and encode it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("REQUEST ESTIMATE QUANTITIES");

            ASCIIEncoding encoding = new ASCIIEncoding();
            string requestString = sb.ToString();
            byte[] postBytes = encoding.GetBytes(requestString);

            int tryCount = 0;
            Exception retryException = null;
            while (tryCount++ < MaxTriesOnKeepAliveFailure)
            {
                // Prepare the HTTPWebRequest.
                try
                {
                    HttpWebRequest request = PrepareAndSendWebRequest(hostStr, sessionIdStr, postBytes);

                    // Collect the response content.
                    HttpWebResponse response;
                    string responseText;
                    using (response = (HttpWebResponse)request.GetResponse())
                    {
                        var sr = new StreamReader(response.GetResponseStream());
                        responseText = sr.ReadToEnd();
                        response.Close();
                    }

                    // Return the operation result.
                    if (!responseText.StartsWith("OK"))
                        return ExternalRequestHelperResult.Error(responseText);

                    return ExternalRequestHelperResult.NoError(responseText);
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ConnectFailure)
                        return ExternalRequestHelperResult.Error_NoContact();

                    if (ex.Status == WebExceptionStatus.Timeout)
                        return ExternalRequestHelperResult.Error_Timeout();

                    // At this point we might have to retry, but not for any exception except KeepAliveFailure exception.
                    if (ex.Status.Equals(WebExceptionStatus.KeepAliveFailure))
                        retryException = ex;
                    else
                        return ExternalRequestHelperResult.Error_Exception(ex);
                }
                catch (Exception ex)
                {
                    return ExternalRequestHelperResult.Error_Exception(ex);
                }
            }
            return ExternalRequestHelperResult.Error_Exception(retryException);
        }

        private void HandlePopulateModelCBS(object sender, ActionEventArgs e)
        {
            BusinessObjectActionEventArgs ea = (BusinessObjectActionEventArgs)e;
            if (ea.IsEmptySelection)
                return;

            try
            {
                // Each selected item passes createParents true, so the root group and its
                // ancestors are sent again for every selected item. The first failure stops the
                // loop; items already sent stay in the model.
                foreach (CostItem ci in ea.SelectedObjects.OfType<CostItem>())
                    CreateCostItemDTO(ci, true);
            }
            catch (ApplicationException  ex)
            {
                // CreateCostItemDTO turns every failed request into an ApplicationException, which
                // is shown here instead of the success message.
                Utility.MessageBoxShow(GetForm(ea), ex.Message, UIContent.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Utility.MessageBoxShow(GetForm(ea), "Selected CBS sent to Model", UIContent.SuccessExclamation, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Sends one cost item as a DTO and then its descendants recursively. When createParents is
        /// true, it first sends the root "Estimate" group and every non-job ancestor, so each DTO's
        /// parent already exists when it is sent.
        /// </summary>
        private void CreateCostItemDTO(CostItem ci, bool createParents)
        {
            if (ci == null)
                return;

            // Must have a parent. Must have an ID, chosen by the model, not the CBS.
            // Mark this as a :Estimate" because it indicates some connection with our project(job). 

            Guid model = Guid.Empty;
            ExternalRequestHelperResult result;

            // "Estimate" is the name of the root group DTO and the parent name used for top-level
            // items.
            string parentId = "Estimate";
            if (createParents)
            {
                // The root group is sent with no cost item, description, parent or units.
                result = SendCostItemDTO(null, parentId, "", "", true, "", ModelHost, Guid.Empty.ToString(), model, Guid.Empty);
                if (!result.Success)
                {
                    LogManager.Log(Level.Error, result.ErrorMessage);
                    throw new ApplicationException(result.ErrorMessage);
                }

                // Create parents in order starting with the oldest ancestor. This code will catch and create ancestors
                // even if the the model is populated by traveling down the cost item hierarchy. That is okay as there is
                // only one way down and it will not create any extra copies.
                List<CostItem> ancestors = new List<CostItem>();
                // Walks upward, inserting at the front, so the list runs oldest first. For item
                // 1.2.3 with parents 1.2, 1 and the job item, the list becomes [1, 1.2].
                CostItem ancestor = ci.ParentCostItem;
                while (ancestor != null)
                {
                    // The implicitly created project item should be skipped. It is the parent of each CBS item, but we do not use it for anything.
                    if (ancestor.IsJobItem)
                    {
                        // Setting ancestor to null ends the walk at the job item; continue jumps
                        // straight to the loop condition.
                        ancestor = null;
                        continue;
                    }
                    else
                    {
                        ancestors.Insert(0, ancestor);
                        ancestor = ancestor.ParentCostItem;
                    }
                }

                foreach (CostItem parent in ancestors)
                {
                    parentId = "Estimate";
                    // An ancestor whose parent is the job item, or missing, hangs off "Estimate";
                    // otherwise its parent is named by WbsCode.
                    if (parent.ParentCostItem != null && !parent.ParentCostItem.IsJobItem)
                        parentId = parent.ParentCostItem.WbsCode;
                    result = SendCostItemDTO(parent, parent.WbsCode, parent.Description, parentId, true, "", ModelHost, Guid.Empty.ToString(), model, Guid.Empty);
                    if (!result.Success)
                    {
                        LogManager.Log(Level.Error, result.ErrorMessage);
                        throw new ApplicationException(result.ErrorMessage);
                    }
                }
            }
            parentId = "Estimate";
            if (ci.ParentCostItem != null && !ci.ParentCostItem.IsJobItem)
                parentId = ci.ParentCostItem.WbsCode;
            // The item counts as a group when it has children, which also suppresses its selector
            // lines in SendCostItemDTO.
            result = SendCostItemDTO(ci, ci.WbsCode, ci.Description, parentId, (ci.ChildCostItems.Count() > 0), ci.UnitOfMeasure.ToString(), ModelHost, Guid.Empty.ToString(), model, Guid.Empty);
            if (!result.Success)
            {
                LogManager.Log(Level.Error, result.ErrorMessage);
                throw new ApplicationException(result.ErrorMessage);
            }

            // Children pass false because their ancestors, including this item, have just been
            // sent.
            foreach (CostItem child in ci.ChildCostItems)
                CreateCostItemDTO(child, false);
        }

        /// <summary>
        /// Identifiers shared by ActionRepository registration and by the ribbon buttons, which
        /// link to the actions through these strings.
        /// </summary>
        private class ActionID
        {
            public const string ModelConnector = "ModelConnector";
            public const string ToggleSelectInModel = "ToggleSelectInModel";
            public const string ToggleSelectInModelFrameSelected = "ToggleSelectInModelFrameSelected";
            public const string SyncModelQuantities = "SyncModelQuantities";
            public const string PopulateModelCBS = "PopulateModelCBS";

            public ActionID()
            { }
        }        

        private static Form GetForm(BusinessObjectActionEventArgs e)
        {
            // Owner window for message boxes and dialogs: the grid's form if there is a grid on a
            // form, otherwise the main dialog.
            return e.Grid?.FindForm() ?? e.GetMainDialog();
        }
    }
}
