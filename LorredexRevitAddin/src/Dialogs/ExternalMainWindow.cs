/*
 * Hosts a web application in a browser dialog and connects it to Revit. The page sends JSON
 * actions with a type and an optional payload, and OnMessageReceived hands each known type to one
 * of the delegates injected at construction. When a delegate's task finishes, a continuation sends
 * an UPDATE_PARTIAL_STATE action. Its state is rebuilt by CreateDefaultState from the active
 * document's linked building variant, plus a notification. The dialog is created on the first Show
 * and reused afterwards, and each resize is written to the global store so a new dialog opens at
 * that size.
 */
using Informaxyz.Common.IpcBrowser.Webview2.Controller;
using Informaxyz.Common.IpcBrowser.Webview2.Shared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Lorredex.Revit.Addin.Dialogs.PayloadModels;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Addin.Dialogs
{
    public class ExternalMainWindow : IMainWindow
    {
        /// <summary>
        /// Keys read from each incoming message object. The action type is required; the payload is
        /// required by every action except LOADED.
        /// </summary>
        private const string ACTION_TYPE_KEY = "type";
        private const string ACTION_PAYLOAD_KEY = "payload";
        private const string RESPONSE_DATA_KEY = "responseData";
        /// <summary>
        /// Names given to the browser configuration for the object the page receives .NET messages
        /// on and the object it calls into .NET through.
        /// </summary>
        private const string NET_2_JS_OBJECT_NAME = "fromRevit";
        private const string JS_2_NET_OBJECT_NAME = "revit";

        /// <summary>
        /// State sent to the page as the payload of UPDATE_PARTIAL_STATE, with its lower-case
        /// property names as the member names. CreateDefaultState fills busy, debug, the selection
        /// info, linkedProjectId and buildingVariantIds, and each action adds its own notification.
        /// </summary>
        private class BrowserState
        {
            public bool? debug { get; set; }
            public int appVersionMajor { get; set; }
            public int appVersionMinor { get; set; }
            public int appVersionBuild { get; set; }
            public string linkedProjectId { get; set; }
            public BuildingVariantSelectionInformation buildingVariantSelectionInfo { get; set; }
            public bool? busy { get; set; }
            public NotificationClass notification { get; set; }
            public List<string> buildingVariantIds { get; set; } = new List<string>();

            public class BuildingVariantSelectionInformation
            {
                public string name { get; set; }
                public string linkedBuildingVariantId { get; set; }
            }
            public class NotificationClass
            {
                /// <summary>
                /// Fixed at "info" for every notification, whether it reports success or failure.
                /// </summary>
                public string type => "info";

                public string message { get; set; }
                public NotificationClass(string message)
                {
                    this.message = message;
                }
            }
        }

        /// <summary>
        /// Values matched against the message's type in OnMessageReceived. A type equal to none of
        /// them is ignored.
        /// </summary>
        private const string ACTION_TYPE_LOADED = "LOADED";
        private const string ACTION_TYPE_SYNC_DERIVATIVE_SYSTEMS = "SYNC_ALL_QUANTITY_DERIVATIVE_SYSTEMS";
        private const string ACTION_TYPE_LINK_BUILDING_VARIANT = "LINK_BUILDING_VARIANT";
        private const string ACTION_TYPE_UPLOAD_BUILDING_VARIANT = "UPLOAD_BUILDING_VARIANT";
        private const string ACTION_TYPE_CREATE_QUANTITY_UNIT_MATERIAL = "CREATE_QUANTITY_UNIT_MATERIAL";

        /// <summary>
        /// Null until the first Show creates it in CreateNew; later Show calls reuse this instance.
        /// </summary>
        private ExternalBrowserDialog browserDialog;

        /// <summary>
        /// False both before the dialog exists and once it has stopped running. Close and Reload do
        /// nothing in either case.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (browserDialog == null) return false;
                if (!browserDialog.IsRunning) return false;
                return true;

            }
        }

        private readonly ILogger logger;
        private readonly string revitVersion;
        private readonly string appVersion;
        private readonly IConstantsProvider constantsProvider;
        private readonly IGlobalStore globalStore;
        private readonly string iconPath;
        private readonly string splashScreenPath;
        /// <summary>
        /// Work delegates supplied by the caller. The first reads the active document's linked
        /// building variant synchronously; the others return tasks whose completion status decides
        /// the notification text.
        /// </summary>
        private readonly Func<BuildingVariant> getActiveDocumentLinkedBuildingVariant;
        private readonly Func<BuildingVariant, Task<dynamic>> linkToBuildingVariant;
        private readonly Func<IEnumerable<CompleteQuantityDerivativeSystem>, Task<dynamic>> syncQuantityDerivativeSystems;
        private readonly Func<UploadBuildingVariantInformation, Task<dynamic>> uploadBuildingVariant;
        private readonly Func<CreateMaterialPayload, Task<dynamic>> createMaterial;

        public ExternalMainWindow(
            ILogger logger,
            string revitVersion,
            string appVersion,
            IConstantsProvider constantsProvider,
            IGlobalStore globalStore,
            string iconPath,
            string splashScreenPath,
            Func<BuildingVariant> getActiveDocumentLinkedBuildingVariant,
            Func<BuildingVariant, Task<dynamic>> linkToBuildingVariant,
            Func<IEnumerable<CompleteQuantityDerivativeSystem>, Task<dynamic>> syncQuantityDerivativeSystems,
            Func<UploadBuildingVariantInformation, Task<dynamic>> uploadBuildingVariant,
            Func<CreateMaterialPayload, Task<dynamic>> createMaterial
        )
        {
            this.logger = logger;
            this.revitVersion = revitVersion;
            this.appVersion = appVersion;
            this.constantsProvider = constantsProvider;
            this.globalStore = globalStore;
            this.iconPath = iconPath;
            this.splashScreenPath = splashScreenPath;
            this.getActiveDocumentLinkedBuildingVariant = getActiveDocumentLinkedBuildingVariant;
            this.linkToBuildingVariant = linkToBuildingVariant;
            this.syncQuantityDerivativeSystems = syncQuantityDerivativeSystems;
            this.uploadBuildingVariant = uploadBuildingVariant;
            this.createMaterial = createMaterial;
        }

        public void Close()
        {
            if (!IsVisible) return;
            browserDialog.Close();
        }

        /// <summary>
        /// Three cases. If the dialog is already running, nothing happens. If it was created but is
        /// not running, the same dialog is shown again with its first configuration. If it was
        /// never created, CreateNew builds it.
        /// </summary>
        public void Show()
        {
            if (IsVisible)
            {
                return;
            }
            if (browserDialog != null)
            {
                browserDialog.Show();
            }
            else
            {
                CreateNew();
            }
        }

        public void Reload()
        {
            if (!IsVisible) return;
            browserDialog.Reload();
        }

        /// <summary>
        /// The stored URL, debug flag and size are read only here. The reused dialog keeps the
        /// values read when it was created.
        /// </summary>
        private void CreateNew()
        {
            // Url example: an override that is null, empty or only spaces gives
            // constantsProvider.WebAppUrl, or an empty string when that is null. Any other
            // override is used as it is.
            var browserConfiguration = new BrowserConfiguration
            {
                CachePath = Path.Combine(constantsProvider.AppTempDirectoryPath, "cache"),
                DialogHeight = globalStore.DialogHeight,
                DialogWidth = globalStore.DialogWidth,
                IconPath = iconPath,
                LoaderImagePath = splashScreenPath,
                IsDebug = globalStore.WebAppIsDebug,
                Title = constantsProvider.WebAppDialogTitle,
                Url = string.IsNullOrWhiteSpace(globalStore.WebAppUrlOverwrite)
                    ? constantsProvider.WebAppUrl ?? ""
                    : globalStore.WebAppUrlOverwrite,

                Js2NetObjectName = JS_2_NET_OBJECT_NAME,
                Net2JsObjectName = NET_2_JS_OBJECT_NAME,
                WindowMode = WindowMode.Dialog,
                Js2NetObjectOptionalExecuteFunctionName = "execute",
            };

            // OnMessageReceived and OnBrowserResized are the callbacks through which the page and
            // the window report back.
            browserDialog = new ExternalBrowserDialog(
                browserConfiguration,
                OnMessageReceived,
                OnBrowserResized
            );

            browserDialog.Show();
        }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object, and a missing type throws
        /// ArgumentException. These exceptions propagate out of this handler.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            var parsed = JObject.Parse(message);
            if (!parsed.TryGetValue(ACTION_TYPE_KEY, out JToken type))
            {
                throw new ArgumentException("Action Type not given.");
            }

            // Payload presence is recorded once. Each branch after LOADED throws when it is false,
            // before reading actionPayloadToken.
            var actionPayloadGiven = parsed.TryGetValue(ACTION_PAYLOAD_KEY, out JToken actionPayloadToken);

            var actionType = type.Value<string>();

            // The state with "Revit connected." is sent first. Then, if the active document is
            // linked, the page is told to navigate to that variant's page.
            if (actionType == ACTION_TYPE_LOADED)
            {
                var state = CreateDefaultState();
                state.notification = new BrowserState.NotificationClass("Revit connected.");

                UpdateState(state);
                
                var buildingVariant = getActiveDocumentLinkedBuildingVariant();
                if (buildingVariant != null)
                {
                    NavigateToBuildingVariantPage(buildingVariant);
                }
                
                return;
            }

            if (actionType == ACTION_TYPE_SYNC_DERIVATIVE_SYSTEMS)
            {
                if (!actionPayloadGiven)
                {
                    throw new Exception("Action payload not given");
                }
                var payloadData = actionPayloadToken.ToObject<SyncQuantityDerivativeSystemsPayload>();
                // The handler returns at once. The notification is sent from the continuation
                // after the delegate's task ends; a failed task gets a failure notice with its
                // error.
                syncQuantityDerivativeSystems(payloadData.Systems).ContinueWith(task =>
                {
                    var state = CreateDefaultState();
                    state.notification = CreateTaskNotification(task, "Materials synced", "Materials sync failed");
                    UpdateState(state);
                });
                return;
            }
            // LinkBuildingVariantPayload derives from BuildingVariant, so the parsed payload is
            // passed to the delegate unchanged.
            if (actionType == ACTION_TYPE_LINK_BUILDING_VARIANT)
            {
                if (!actionPayloadGiven)
                {
                    throw new Exception("Action payload not given");
                }
                var payloadData = actionPayloadToken.ToObject<LinkBuildingVariantPayload>();
                linkToBuildingVariant(payloadData).ContinueWith(task =>
                {
                    BrowserState state = CreateDefaultState();
                    state.notification = CreateTaskNotification(task, "Building variant linked", "Building variant link failed");
                    UpdateState(state);
                });
                return;
            }
            

            if (actionType == ACTION_TYPE_CREATE_QUANTITY_UNIT_MATERIAL)
            {
                if (!actionPayloadGiven)
                {
                    throw new Exception("Action payload not given");
                }
                // Parsed directly into the delegate's own parameter type.
                var payloadData = actionPayloadToken.ToObject<CreateMaterialPayload>();
                createMaterial(payloadData).ContinueWith(task =>
                {
                    var state = CreateDefaultState();
                    state.notification = CreateTaskNotification(task, "Material Created", "Material creation failed");
                    UpdateState(state);
                });
                return;
            }

            // Unlike the other actions, busy is set to true before the upload starts. The
            // continuation resets it to false together with the notice.
            if (actionType == ACTION_TYPE_UPLOAD_BUILDING_VARIANT)
            {
                if (!actionPayloadGiven)
                {
                    throw new Exception("Action payload not given");
                }
                var payloadData = actionPayloadToken.ToObject<UploadBuildingVariantPayload>();


                BrowserState state = CreateDefaultState();
                state.busy = true;
                UpdateState(state);
                uploadBuildingVariant(payloadData).ContinueWith(task =>
                {
                    state = CreateDefaultState();
                    state.busy = false;
                    state.notification = CreateTaskNotification(task, "Upload complete", "Upload failed");
                    UpdateState(state);
                    // Asks the page to refresh two seconds after the completion notice, not after
                    // a failure notice.
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        Refresh(2);
                    }
                });

                
            }
        }

        /// <summary>
        /// Each resize writes both sizes to the global store's settings files, which CreateNew
        /// reads for the next dialog.
        /// </summary>
        private void OnBrowserResized(Size size)
        {
            globalStore.DialogWidth = size.Width;
            globalStore.DialogHeight = size.Height;
        }

        /// <summary>
        /// With no linked variant, linkedBuildingVariantId and linkedProjectId are null and
        /// buildingVariantIds is empty. With a variant whose Id is "a" and ProjectId is "p", the
        /// state carries "a", "p" and ["a"]. Notification stays null and the app version fields
        /// stay 0.
        /// </summary>
        private BrowserState CreateDefaultState()
        {
            var buildingVariant = getActiveDocumentLinkedBuildingVariant();
            return new BrowserState
            {
                busy = false,
                debug = globalStore.WebAppIsDebug,
                buildingVariantSelectionInfo = new BrowserState.BuildingVariantSelectionInformation
                {
                    name = "document",
                    linkedBuildingVariantId = buildingVariant?.Id
                },
                linkedProjectId = buildingVariant?.ProjectId,
                buildingVariantIds = buildingVariant != null ? new List<string> { buildingVariant.Id } : new List<string>()
            };
        }

        /// <summary>
        /// The success message when the task ran to completion; otherwise the failure message and
        /// the task's error.
        /// </summary>
        private static BrowserState.NotificationClass CreateTaskNotification(Task task, string successMessage, string failureMessage)
        {
            // Example: a faulted task wrapping an exception with the message "timeout" gives
            // "Upload failed: timeout". A canceled task has no Exception, so the text ends after
            // the colon and space.
            return new BrowserState.NotificationClass(task.Status == TaskStatus.RanToCompletion
                ? successMessage
                : failureMessage + ": " + task.Exception?.GetBaseException().Message);
        }

        /// <summary>
        /// Relies on browserDialog being set. It is reached only from message handling and its
        /// continuations, which come through the callback registered in CreateNew.
        /// </summary>
        private void UpdateState(BrowserState state)
        {
            var action = new
            {
                type = "UPDATE_PARTIAL_STATE",
                payload = state
            };

            browserDialog.SendAction(action);
        }

        private void NavigateToBuildingVariantPage(BuildingVariant buildingVariant)
        {
            var action = new
            {
                type = "NAVIGATE_TO_BUILDING_VARIANT",
                payload = new
                {
                    buildingVariantId = buildingVariant.Id
                }
            };

            browserDialog.SendAction(action);
        }

        /// <summary>
        /// Refresh(2) sends type REFRESH with a payload whose delaySeconds member is 2.
        /// </summary>
        private void Refresh(int delaySeconds)
        {
            var action = new
            {
                type = "REFRESH",
                payload = new
                {
                    delaySeconds
                }
            };

            browserDialog.SendAction(action);
        }
    }
}
