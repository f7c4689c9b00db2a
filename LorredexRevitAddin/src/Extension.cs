/*
 * Boots the add-in inside Revit. At startup it adds a ribbon panel with one button and subscribes
 * to the application's Idling event. On the first Idling call it builds the dependency-injection
 * container, because that needs a UIApplication, which Boot does not receive. The container wires
 * constants, storage and repositories into four Revit tasks and hands them to the web app window
 * as delegates, so the panel's requests reach the document through those tasks. Later Idling calls
 * watch the documents: the visible window is closed when none is open and reloaded when the active
 * document's title changes.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Interop;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Collections.Generic;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using Lorredex.Revit.Addin.Commands;
using Lorredex.Revit.Addin.Dialogs;
using System.Windows.Controls;
using Lorredex.Revit.Addin.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Lorredex.Revit.Implementations;
using Lorredex.Revit.Addin.Implementations;
using Microsoft.Extensions.DependencyInjection;

namespace Lorredex.Revit.Addin
{
    internal class Extension
    {
        /// <summary>
        /// Guards creation of the single instance; every read of Instance takes this lock, so
        /// concurrent first reads still create only one Extension.
        /// </summary>
        private static object instanceLock = new object();
        private static Extension instance = null;
        /// <summary>
        /// Title of the active document seen on the previous Idling call. It is null until one is
        /// seen, so the first titled document always counts as a change.
        /// </summary>
        private string lastActiveDocumentTitle = null;

        public static Extension Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new Extension();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Stays null until the first Idling event whose sender is a UIApplication; code reading it
        /// before then gets null.
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; }

        private Extension() { }

        /// <summary>
        /// Always returns true. The container is not built here; only the ribbon button and the
        /// Idling subscription are set up.
        /// </summary>
        public bool Boot(UIControlledApplication app)
        {
            BuildUI(app);
            BindEvents(app);


            return true;
        }

        /// <summary>
        /// Every registration is a factory, so nothing is created until it is first resolved. The
        /// UIApplication is captured by the IMainWindow factory and its delegates, so they keep
        /// using the one from the first Idling call.
        /// </summary>
        private IServiceProvider BuildServiceProvider(UIApplication app)
        {
            IServiceCollection services = new ServiceCollection();
            services.AddSingleton<ILogger>(provider =>
            {
                return new LoggerFake();
            });
            services.AddSingleton<IConstantsProvider>(provider =>
            {
                return new DefaultConstantsProvider();
            });
            services.AddSingleton<IGlobalStore>(provider =>
            {
                return new GlobalStore(provider.GetRequiredService<IConstantsProvider>());
            });
            
            // The model store and the materials repository are singletons, so the tasks and the
            // window share one instance of each.
            services.AddSingleton<IModelStore>(provider =>
            {
                var constantsProvider = provider.GetRequiredService<IConstantsProvider>();
                return new ModelStoreExternalDataProviderBased(constantsProvider.ModelStoreDataStorageElementName, 
                                                               constantsProvider.ModelStoreExternalStorageSchemaGuid, 
                                                               constantsProvider.ModelStoreExternalStorageSchemaName,
                                                               constantsProvider.ModelStoreExternalStorageFieldName);
            });

            services.AddSingleton<ILorredexMaterialsRepository>(provider =>
            {
                var constantsProvider = provider.GetRequiredService<IConstantsProvider>();
                return new LorredexMaterialsRepositoryRevitDocumentBased(constantsProvider.MaterialExternalStorageSchemaGuid,
                                                                       constantsProvider.MaterialExternalStorageSchemaName,
                                                                       constantsProvider.MaterialExternalStorageFieldName,
                                                                       constantsProvider.MaterialsPrefix);
            });

            // Registered as scoped but resolved only from the root provider inside the singleton
            // window factory, so the window's upload task keeps the instances created at that
            // point.
            services.AddScoped<ILorredexBuildingVariantModelDataRetriever>(provider =>
            {
                var logger = provider.GetRequiredService<ILogger>();
                var materialsRepository = provider.GetRequiredService<ILorredexMaterialsRepository>();
                return new LorredexBuildingVariantModelDataRetriever(logger, materialsRepository);
            });

            services.AddScoped<ILorredexBuildingVariantModelDataUploader>(provider =>
            {
                return new LorredexBuildingVariantModelDataUploader();
            });

            // Built once, on first resolution. That run also creates the four task objects, each
            // of which creates its own external event, and binds them into the window's delegates.
            services.AddSingleton<IMainWindow>(provider =>
            {
                var logger = provider.GetRequiredService<ILogger>();
                var constantsProvider = provider.GetRequiredService<IConstantsProvider>();
                var globalStore = provider.GetRequiredService<IGlobalStore>();
                // Version of this assembly, passed to the window as a dotted string such as
                // 1.0.0.0.
                var appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var iconPath = GetResourcePath("icon.png");
                var splashIconPath = GetResourcePath("splash_icon.png");
                var revitVersion = app.Application.VersionName;
                var modelStore = provider.GetRequiredService<IModelStore>();
                var materialsRepository = provider.GetRequiredService<ILorredexMaterialsRepository>();
                var dataRetriever = provider.GetRequiredService<ILorredexBuildingVariantModelDataRetriever>();
                var uploader = provider.GetRequiredService<ILorredexBuildingVariantModelDataUploader>();
                var linkBuildingVariantTask = new LinkDocumentToBuildingVariantTask(logger, modelStore);
                var syncDerivativeSystemsTask = new SyncLorredexQuantityDerivativeSystemsTask(logger, materialsRepository);
                var uploadBuildingVariantTask = new UploadBuildingVariantTask(logger, modelStore, dataRetriever, uploader);
                var createMaterialTask = new CreateLorredexMaterialTask(logger, materialsRepository);

                // The delegates, in order: read the active document's linked variant at call time;
                // link a variant; sync quantity derivative systems; upload, copying Id, PutUrl and
                // Token into the task's own input type; create one material. Each awaits its task,
                // which completes only after Revit runs the queued work on its API thread.
                return new ExternalMainWindow(logger,
                                              revitVersion, 
                                              appVersion,  
                                              constantsProvider,  
                                              globalStore,  
                                              iconPath,
                                              splashIconPath,
                                              () => { return modelStore.GetDocumentLinkedBuildingVariant(app.ActiveUIDocument.Document); },
                                              async (BuildingVariant bv) => { return await linkBuildingVariantTask.ExecuteAsync(bv); },
                                              async (IEnumerable<CompleteQuantityDerivativeSystem> systems) => { return await syncDerivativeSystemsTask.ExecuteAsync(systems); },
                                              async (UploadBuildingVariantInformation info) => { return await uploadBuildingVariantTask.ExecuteAsync(new UploadBuildingVariantTaskInput() { BuildingVariantId = info.Id, PutUrl = info.PutUrl, Token = info.Token }); },
                                              async (CreateMaterialPayload info) => { return await createMaterialTask.ExecuteAsync(info); }
                                              );  

            });
            return services.BuildServiceProvider();
        }

        private void BuildUI(UIControlledApplication app)
        {
            // The button runs ShowMainWindowCommand, looked up by its full type name in this same
            // assembly.
            string addinAssemblyLocation = Assembly.GetExecutingAssembly().Location;
            PushButtonData buttonData = new PushButtonData("Show Lorredex",
                                                           "Lorredex",
                                                           addinAssemblyLocation,
                                                           typeof(ShowMainWindowCommand).FullName);
            buttonData.ToolTip = "Show / hide the Lorredex web app.";
            buttonData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://lorredex.example"));

            // Set ribbon button image
            buttonData.LargeImage = LogoImage("icon.png");

            // Add new ribbon panel
            RibbonPanel ribbonPanel = app.CreateRibbonPanel("Lorredex");

            ribbonPanel.AddItem(buttonData);
        }

        private void BindEvents(UIControlledApplication app)
        {
            // Idling is the only event bound. Container creation, window closing and reloading all
            // happen from it.
            app.Idling += new EventHandler<IdlingEventArgs>(Application_Idling);
        }

        private void Application_Idling(object sender, IdlingEventArgs e)
        {
            // Revit raises Idling with a UIApplication as sender; any other sender is ignored.
            UIApplication app = sender as UIApplication;
            if (app == null)
            {
                return;
            }

            if (ServiceProvider == null)
            {
                // Built here rather than in Boot because BuildServiceProvider needs a
                // UIApplication, which Boot's UIControlledApplication does not provide.
                ServiceProvider = BuildServiceProvider(app);
            }

            Autodesk.Revit.ApplicationServices.Application revitApp = app.Application;
            if (revitApp != null)
            {
                var documents = revitApp.Documents;
                // With no documents open, a visible window is closed. GetService creates the
                // singleton window on its first call, so this check can be what first constructs
                // it.
                if (documents.Size == 0 && ServiceProvider != null)
                {
                    var mainWindow = ServiceProvider.GetService<IMainWindow>();
                    if (mainWindow != null && mainWindow.IsVisible)
                    {
                        mainWindow.Close();
                    }
                }
            }

            UIDocument currentDoc = app.ActiveUIDocument;
            if (currentDoc != null)
            {
                var activeDocTitle = currentDoc.Document.Title;

                // Documents are told apart only by Title, so switching between two documents with
                // equal titles does not reload the window. The title is stored even while the
                // window is hidden, so a change made then causes no later reload.
                if (activeDocTitle != lastActiveDocumentTitle)
                {
                    if (ServiceProvider != null)
                    {
                        var mainWindow = ServiceProvider.GetService<IMainWindow>();
                        if (mainWindow != null && mainWindow.IsVisible) 
                        {
                            mainWindow.Reload();
                        }
                    }
                    lastActiveDocumentTitle = activeDocTitle;

                }
            }
        }

        private string GetResourcePath(string resourceName)
        {
            // Location is the assembly's file path; the Uri round trip and LocalPath give the
            // assembly's folder plus Resources and the file name.
            return new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                        "Resources",
                                        resourceName)).LocalPath;
        }

        private BitmapImage LogoImage(string name)
        {
            return new BitmapImage(new Uri(GetResourcePath(name)));
        }
    }
}
