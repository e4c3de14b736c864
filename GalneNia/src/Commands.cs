/*
 * Registers the add-in's named commands with the IDE, places their controls on a top-level menu,
 * three context-menu popups and a toolbar, and forwards the IDE's Exec and QueryStatus callbacks
 * to a CommandHandler. The host constructs the object, then calls Setup to register the commands,
 * then Startup. Setup must come first because AddCommandControls looks each command up by its full
 * name, and SetMenuBarButton needs the control that Startup stores. Startup also scans every IDE
 * command bar for controls whose command is in a fixed guid/id list. EnableControls then disables
 * those controls while a build runs, and enables or disables the toolbar items by matching their
 * captions. OnChange and OnChangeDebugging rewrite captions as the selected project or the
 * debugger mode changes, and CleanUp saves the toolbar placement to the registry and deletes every
 * control and bar recorded during Startup.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using Microsoft.VisualStudio.CommandBars;
using EnvDTE;
using EnvDTE80;

namespace GalneNia
{
    public sealed partial class Commands : IDisposable   
    {
        /// <summary>
        /// Top-level menu control found by caption at the end of Startup; SetMenuBarButton
        /// dereferences it, so it must not be called before Startup has run.
        /// </summary>
        CommandBarControl m_MenuBarButton;

        /// <summary>
        /// Each value is passed as the bitmap argument of AddNamedCommand2 for the command whose
        /// short name Setup pairs it with.
        /// </summary>
        enum icon_indices
        {
            emake_build =  1,
            emake_rebuild = 2,
            emake_clean = 3,
            emake_start_debugging = 4,
            emake_build_project = 5,
            emake_rebuild_project = 6,
            emake_clean_project = 7,
            emake_cancel = 8,
            emake_einsight =9,
            emake_settings = 10,
            emake_help = 11,
            emake_about = 12,
        };

        /// <summary>
        /// Full IDE command names are looked up as this prefix plus a short name below, matching
        /// the "EC" + name that AddCommand registers; for example "Clean" is looked up as
        /// "GalneNia.Connect.ECClean".
        /// </summary>
        const string m_CommandPrefix = "GalneNia.Connect.EC";
        /// <summary>
        /// When true, AddCommand deletes an already registered command and registers it again
        /// instead of keeping it; Setup decides this before the first AddCommand call.
        /// </summary>
        bool m_CleanCommands = false;
        /// <summary>
        /// Localized captions filled by the constructor. EnableControls recognises toolbar controls
        /// by comparing their Caption with these values. RenameMenuItems finds the project items by
        /// the project captions with "%1" replaced.
        /// </summary>
        string m_BuildCaption;
        string m_RebuildCaption;
        string m_CleanCaption;
        string m_StartDebuggingCaption;
        string m_ContinueCaption;
        string m_BuildProjectCaption;
        string m_RebuildProjectCaption;
        string m_CleanProjectCaption;
        string m_CancelCaption;
        string m_InsightCaption;
        string m_SettingsCaption;
        string m_AboutCaption;
        string m_HelpCaption;
        string m_MainMenuLabel;
        /// <summary>
        /// Text substituted for "%1" in the project captions before any project has been selected.
        /// </summary>
        string m_MessageProject;
        /// <summary>
        /// Text currently substituted for "%1" in the project item captions; RenameMenuItems needs
        /// the old value to find the items before it renames them.
        /// </summary>
        string m_LastSelection;

        Commands2         m_Commands2;
        CommandBars       m_CommandBars;
        /// <summary>
        /// Re-entry guard for EnableControls: a nested call made while the flag is set returns at
        /// once.
        /// </summary>
        bool              m_QueryInProgress = false;
        /// <summary>
        /// Re-entry guard for OnChange, used the same way.
        /// </summary>
        bool              m_ChangeInProgress = false;

        /// <summary>
        /// Keys of IDE commands to disable during a build, each formed as the guid string followed
        /// by the decimal id, so guid "{G}" with id 363 gives "{G}363"; IsBuildCommand must build
        /// keys the same way.
        /// </summary>
        List<string> m_CommandDefinitions = new List<string>();
        /// <summary>
        /// Every bar the add-in created, in creation order; CleanUp deletes them from last to
        /// first.
        /// </summary>
        List<CommandBar> m_CommandBarList = new List<CommandBar>();
        /// <summary>
        /// Every control placed by AddCommandControls, deleted one by one in CleanUp.
        /// </summary>
        List<CommandBarControl> m_CommandBarControls = new List<CommandBarControl>();
        /// <summary>
        /// Subset of the controls for StartDebugging, whose caption OnChangeDebugging switches
        /// between start and continue.
        /// </summary>
        List<CommandBarControl> m_StartDebuggingControls = new List<CommandBarControl>();
        /// <summary>
        /// IDE controls collected by GetControlList whose command matches m_CommandDefinitions;
        /// EnableControls sets each one to the opposite of InProgress().
        /// </summary>
        List<CommandBarControl> m_BuildItems = new List<CommandBarControl>();

        /// <summary>
        /// Command bar inside the add-in's top-level popup on the main menu; every command gets a
        /// control here or in m_SubMenuBar.
        /// </summary>
        CommandBar m_MenuBar;
        /// <summary>
        /// Help popup nested at the end of m_MenuBar; only Help and About are placed in it.
        /// </summary>
        CommandBar m_SubMenuBar;
        /// <summary>
        /// The add-in's own toolbar; it stays null if creating it fails, and every user checks for
        /// that.
        /// </summary>
        CommandBar m_Toolbar;
        /// <summary>
        /// Popups added to the IDE's solution, project and multi-project context bars; project
        /// commands go to both m_ProjectPopup and m_SelectionPopup.
        /// </summary>
        CommandBar m_SolutionPopup;
        CommandBar m_ProjectPopup;
        CommandBar m_SelectionPopup;

        /// <summary>
        /// Short command names used for registration, for lookup and for the mapping in
        /// GetCommandType; changing one changes the registered IDE command name.
        /// </summary>
        const string m_Build = "Build";
        const string m_Rebuild = "Rebuild";
        const string m_Clean = "Clean";
        const string m_StartDebugging = "StartDebugging";
        const string m_BuildProject = "BuildProject";
        const string m_RebuildProject = "RebuildProject";
        const string m_CleanProject = "CleanProject";
        const string m_Cancel = "Cancel";
        const string m_Insight = "Insight";
        const string m_Settings = "Settings";
        const string m_About = "About";
        const string m_Help = "Help";

        DTE               m_DTE;
        CommandBar        m_MainMenuCommandBar;

        /// <summary>
        /// Receives the commands this class decodes; also provides the selection, progress state
        /// and enablement rules used here.
        /// </summary>
        public CommandHandler m_CommandHandler;

        /// <summary>
        /// Only gathers IDE objects and captions; no command or bar is created until Setup and
        /// Startup run.
        /// </summary>
        public Commands(DTE DTE)
        {
            m_CommandHandler = new CommandHandler(DTE);

            Logger.GetInstance().LogInfo1("Commands.Commands - ENTER");

            m_DTE = DTE;
            // Both casts expose the extended Commands2 and Office CommandBars interfaces used for
            // registration and bar creation.
            m_Commands2 = (Commands2)m_DTE.Commands;
            m_CommandBars = (CommandBars)m_DTE.CommandBars;

            try
            {
                m_MainMenuCommandBar = m_CommandBars["MenuBar"];
            }
            catch
            {
                // CommandBars indexes from 1, so the fallback is the first bar the IDE lists.
                m_MainMenuCommandBar = m_CommandBars[1];
                Logger.GetInstance().LogError("Error: Getting menuBar");
            }

            Logger.GetInstance().LogInfo1("GetString...");

            // The empty catch means one failing GetString leaves that caption and every later one
            // unassigned (null).
            try
            {
                m_BuildCaption = Main.m_MainInstance.GetString("BuildCaption");
                m_RebuildCaption = Main.m_MainInstance.GetString("RebuildCaption");
                m_CleanCaption = Main.m_MainInstance.GetString("CleanCaption");
                m_StartDebuggingCaption = Main.m_MainInstance.GetString("StartDebuggingCaption");
                m_ContinueCaption = Main.m_MainInstance.GetString("ContinueCaption");
                m_BuildProjectCaption = Main.m_MainInstance.GetString("BuildProjectCaption");
                m_RebuildProjectCaption = Main.m_MainInstance.GetString("RebuildProjectCaption");
                m_CleanProjectCaption = Main.m_MainInstance.GetString("CleanProjectCaption");
                m_CancelCaption = Main.m_MainInstance.GetString("CancelCaption");
                m_InsightCaption = Main.m_MainInstance.GetString("InsightCaption");
                m_SettingsCaption = Main.m_MainInstance.GetString("SettingsCaption");
                m_HelpCaption = Main.m_MainInstance.GetString("HelpCaption");
                m_AboutCaption = Main.m_MainInstance.GetString("AboutCaption");
                m_MainMenuLabel = Main.m_MainInstance.GetString("MainMenuLabel");
                m_MessageProject = Main.m_MainInstance.GetString("MessageProject");
            }
            catch
            {
            }
            Logger.GetInstance().LogInfo1("Commands.Commands - EXIT");

        }

        /// <summary>
        /// Releases only the handler; menus, bars and controls are removed by CleanUp, not here.
        /// </summary>
        public void Dispose()
        {
            if (m_CommandHandler != null)
            {
                m_CommandHandler.Dispose();
            }
        }

        public void Setup()
        { 
            // Registered commands persist in the IDE between sessions, so this runs on each load
            // and only re-creates commands when m_CleanCommands ends up true.
            Logger.GetInstance().LogInfo1("Commands.Setup - ENTER");

            //
            // Check if commands must be removed and re-added
            //

            try
            {
                // Remove commands from previous versions
                
                if (m_Commands2.Item(m_CommandPrefix + "DebugProject", -1) != null)
                {
                    // A leftover "DebugProject" command turns on clean mode, so every command
                    // below is deleted and registered again.
                    m_CleanCommands = true;
                    DeleteCommand("DebugProject");
                }
            }
            catch { }

            // Clean the IDE commands when the environment variable is set

            if (Environment.GetEnvironmentVariable("GALNENIA_CLEAN_COMMANDS") != null)
                m_CleanCommands = true;

            //
            // Commands that launch a build
            //

            AddCommand(m_Build, icon_indices.emake_build);
            // Each AddCommand either registers the command or returns early because it already
            // exists; the popups and toolbar are built later by Startup.
            AddCommand(m_Rebuild, icon_indices.emake_rebuild);
            AddCommand(m_Clean, icon_indices.emake_clean);

            AddCommand(m_StartDebugging, icon_indices.emake_start_debugging);

            AddCommand(m_BuildProject, icon_indices.emake_build_project);
            AddCommand(m_RebuildProject, icon_indices.emake_rebuild_project);
            AddCommand(m_CleanProject, icon_indices.emake_clean_project);

            AddCommand(m_Cancel, icon_indices.emake_cancel);

            AddCommand(m_Insight, icon_indices.emake_einsight);

            // All twelve short names are registered here, and every one is also mapped in
            // GetCommandType.
            AddCommand(m_Settings, icon_indices.emake_settings);

            AddCommand(m_Help, icon_indices.emake_help);
            AddCommand(m_About, icon_indices.emake_about);

            Logger.GetInstance().LogInfo1("Commands.Setup - EXIT");
        }

        /// <summary>
        /// Builds the add-in menus in a fixed order. The captions, the popup bars and the help
        /// submenu must exist before AddCommandControls refers to them.
        /// </summary>
        public void Startup()
        {
            Logger.GetInstance().LogInfo1("Commands.Startup - ENTER");

            CommandBarControls commandBarControls = m_MainMenuCommandBar.Controls;

            //
            // Add Top Level menu item (EC-Solution)
            //

            int index = 6;
            // Fallback position when the localized Build menu cannot be found; a match replaces it
            // with that menu's real index.
            if (Main.m_MainInstance.GetVSVersion() >= Main.vs_versions.ecVS80)
                index = 7; // VS2005+ Menu is larger

            try
            {
                string temp = Main.m_MainInstance.GetString("menuBuild");
                CommandBarControl _control = commandBarControls[temp];
                if (_control != null)
                {
                    index = _control.Index;
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogInfo1("Error: Adding Build menu item: " + e.Message);
            }


            // Before = index + 1 puts the new popup right after the control at index; for example,
            // a Build menu at index 5 puts the add-in menu at 6. The last argument marks it
            // temporary.
            CommandBarPopup _topLevelMenu = (CommandBarPopup)m_MainMenuCommandBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, index + 1, true);
            m_MenuBar = _topLevelMenu.CommandBar;
            _topLevelMenu.Caption = m_MainMenuLabel;
            m_CommandBarList.Add(m_MenuBar);

            // Add ObteTec toolbar

            try
            {
                // A failure leaves m_Toolbar null; later code skips toolbar work, and
                // AddCommandControls then places no toolbar controls.
                m_Toolbar = m_CommandBars.Add(Main.m_MainInstance.GetObteTecName(), MsoBarPosition.msoBarTop, System.Type.Missing, true);
                m_CommandBarList.Add(m_Toolbar);
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogInfo1("Error (m_Toolbar): " + e.Message);
            }

            // Find Project IDE index among commandbars

            int projectIndex = 0;
            // Several bars may be named "Project". This keeps the highest index whose controls
            // include one under the key "Build". The lookup throws when there is no such control,
            // hence the empty catch.
            for (int i = 1; i <= m_CommandBars.Count; i++)
            {
                if (m_CommandBars[i].Name == "Project")
                {
                    try
                    {
                        if (m_CommandBars[i].Controls[m_Build] != null)
                        {
                            projectIndex = i;
                        }
                    }
                    catch { }                   
                }
            }


            // Find IDE solution menu

            CommandBar _solutionCommandBar;
            try
            {
                _solutionCommandBar = m_CommandBars["Solution"];
            }
            catch
            {
                Logger.GetInstance().LogError("Error: getting menu solution"); 
                _solutionCommandBar = m_CommandBars[1];
            }


            // Find IDE project menu

            CommandBar _projectCommandBar;
            try
            {
                // If no bar matched, projectIndex is still 0, which lies outside the 1-based
                // range; a throwing lookup falls back to bar 1.
                _projectCommandBar = m_CommandBars[projectIndex];
            }
            catch
            {
                Logger.GetInstance().LogInfo1("Error: menu project");
                _projectCommandBar = m_CommandBars[1];
            }

            // Find IDE multisolution menu
            CommandBar _multiCommandBar;
            try
            {
                _multiCommandBar = m_CommandBars["Cross Project Multi Project"];
            }
            catch
            {
                Logger.GetInstance().LogInfo1("Error: menu Multi-project");
                _multiCommandBar = m_CommandBars[1];
            }

            //
            // Add Solution submenu
            //

            index = 4;
            // Same placement rule as the main menu: the default 4 is replaced by the index of the
            // localized Clean Solution item, and the popup goes right after it.
            try
            {
                string temp = Main.m_MainInstance.GetString("menuCleanSolution");
                CommandBarControl _control = _solutionCommandBar.Controls[temp];
                if (_control != null)
                {
                    index = _control.Index;
                }
            }
            catch
            {
                Logger.GetInstance().LogInfo1("Error: Adding Clean Solution menu item");
            }

            // The popup is created on the IDE's solution context bar and recorded so CleanUp
            // deletes its bar.
            _topLevelMenu = (CommandBarPopup)_solutionCommandBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, index + 1, true);
            m_SolutionPopup = _topLevelMenu.CommandBar;
            _topLevelMenu.Caption = m_MainMenuLabel;
            m_CommandBarList.Add(m_SolutionPopup);


            //
            // Add Project submenu
            //

            index = 4;
            try
            {
                string temp = Main.m_MainInstance.GetString("menuClean");
                CommandBarControl _control = _projectCommandBar.Controls[temp];
                if (_control != null)
                {
                    index = _control.Index;
                }
            }
            catch
            {
                Logger.GetInstance().LogInfo1("Error: Adding Clean menu item");
            }

            _topLevelMenu = (CommandBarPopup)_projectCommandBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, index + 1, true);
            m_ProjectPopup = _topLevelMenu.CommandBar;
            _topLevelMenu.Caption = m_MainMenuLabel;
            m_CommandBarList.Add(m_ProjectPopup);

            //
            // Add Selection submenu
            //

            index = 4;
            try
            {
                string temp = Main.m_MainInstance.GetString("menuCleanSelection");
                CommandBarControl _control = _multiCommandBar.Controls[temp];
                if (_control != null)
                {
                    index = _control.Index;
                }
            }
            catch
            {
                Logger.GetInstance().LogInfo1("Error: Adding Selection menu item");
            }

            _topLevelMenu = (CommandBarPopup)_multiCommandBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, index + 1, true);
            m_SelectionPopup = _topLevelMenu.CommandBar;
            _topLevelMenu.Caption = m_MainMenuLabel;
            m_CommandBarList.Add(m_SelectionPopup);

            // Runs before any add-in command control is added, so the scan over all bars sees the
            // new popups while they are still empty and never collects the add-in's own controls.
            CreateDisabledList();

            // Arguments after the caption are the target popup, whether a separator precedes the
            // control, whether it goes on the toolbar, the tooltip and whether it belongs in the
            // Help submenu.
            AddCommandControls(m_Build, m_BuildCaption, m_SolutionPopup, true, true, Main.m_MainInstance.GetString("BuildDescription"), false);
            AddCommandControls(m_Rebuild, m_RebuildCaption, m_SolutionPopup, false, true, Main.m_MainInstance.GetString("RebuildDescription"), false);
            AddCommandControls(m_Clean, m_CleanCaption, m_SolutionPopup, false, true, Main.m_MainInstance.GetString("CleanDescription"), false);

            AddCommandControls(m_StartDebugging, m_StartDebuggingCaption, m_SolutionPopup, false, true, Main.m_MainInstance.GetString("StartDebuggingDescription"), false);

            // The project captions carry a "%1" placeholder; for example, a caption "Build %1"
            // with m_MessageProject "X" becomes "Build X". m_LastSelection is later set to the
            // same text so RenameMenuItems can find these items.
            string tempCaption = m_BuildProjectCaption.Replace("%1", m_MessageProject);
            AddCommandControls(m_BuildProject, tempCaption, m_ProjectPopup, true, true, Main.m_MainInstance.GetString("BuildProjectDescription"), false);
            tempCaption = m_RebuildProjectCaption.Replace("%1", m_MessageProject);
            AddCommandControls(m_RebuildProject, tempCaption, m_ProjectPopup, false, true, Main.m_MainInstance.GetString("RebuildProjectDescription"), false);
            tempCaption = m_CleanProjectCaption.Replace("%1", m_MessageProject);
            AddCommandControls(m_CleanProject, tempCaption, m_ProjectPopup, false, true, Main.m_MainInstance.GetString("CleanProjectDescription"), false);

            // With no popup, Cancel and Insight go only to the main add-in menu and the toolbar.
            AddCommandControls(m_Cancel, m_CancelCaption, null, true, true, Main.m_MainInstance.GetString("CancelDescription"), false);
            AddCommandControls(m_Insight, m_InsightCaption, null, false, true, Main.m_MainInstance.GetString("RunInsightDescription"), false);
            AddCommandControls(m_Settings, m_SettingsCaption, m_SolutionPopup, false, true, Main.m_MainInstance.GetString("SettingsDescription"), false);

            // Add Help submenu

            _topLevelMenu = (CommandBarPopup)m_MenuBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, m_MenuBar.Controls.Count + 1, true);
            // The Help popup is appended after all items added so far. It has to exist before the
            // two calls below, because inHelpMenu makes them target m_SubMenuBar.
            m_SubMenuBar = _topLevelMenu.CommandBar;
            _topLevelMenu.Caption = m_HelpCaption;
            _topLevelMenu.BeginGroup = true;
            m_CommandBarList.Add(m_SubMenuBar);

            // inHelpMenu true with no popup and onToolbar false, so Help and About appear only in
            // the Help submenu.
            AddCommandControls(m_Help, m_HelpCaption, null, false, false, Main.m_MainInstance.GetString("HelpDescription"), true);
            AddCommandControls(m_About, m_AboutCaption, null, false, false, Main.m_MainInstance.GetString("AboutDescription"), true);

            // Runs after the toolbar has its controls and restores the row, visibility and
            // placement saved by CleanUp.
            LoadToolbarPosition();

            // Matches the text substituted into the project captions above, so the first OnChange
            // can find those items by caption.
            m_LastSelection = m_MessageProject;

            m_CommandHandler.SetupPaths();

            // Looked up by caption on the main menu bar, so it finds the first control captioned
            // with m_MainMenuLabel.
            m_MenuBarButton = m_MainMenuCommandBar.Controls[m_MainMenuLabel];
            m_MenuBarButton.Visible = true;           
      
            Logger.GetInstance().LogInfo1("Commands.Startup - EXIT");
        }

        private void AddCommandDefinition(string guid, int id)
        {
            Logger.GetInstance().LogInfo2("Commands.AddCommandDefinition - ENTER");

            // Same key format that IsBuildCommand builds, guid text followed by decimal id.
            string key = guid + id.ToString();
            if (!m_CommandDefinitions.Contains(key))
            {
                m_CommandDefinitions.Add(key);
            }
            else
            {
                // A duplicate pair is reported and not added again.
                Main.m_MainInstance.Output("Program Error: Multiple keys");
            }

            Logger.GetInstance().LogInfo2("Commands.AddCommandDefinition - EXIT");
        }

        // Commands to be disabled while query commands build is running
        private void CreateDisabledList()
        {
            // The list is fixed in code. ShowCommands writes one line per IDE command in this same
            // call form, which can be pasted here to add entries.
            Logger.GetInstance().LogInfo1("Commands.CreateDisabledList - ENTER");

            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 363);   // File.NewFile'
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 350);   // File.NewProject
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 353);   // File.NewProjectfromExistingCode
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 882);   // File.NewProjectInDynamicHelp
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 883);   // File.NewProjectInExistingFolder
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 884);   // File.NewWebProject
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 885);   // File.OpenFile
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 886);   // File.OpenProject
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 887);   // File.OpenProjectInDynamicHelp
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 888);   // File.OpenSolution
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 889);   // File.OpenWebSite
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 891);   // File.PageSetup
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 1603);  // File.Preview
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 1604);  // File.PrintSetup
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 1605);  // File.PrintSetupList
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 369);   // File.Recent Files
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 370);   // File.RecentFiles
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 371);   // File.RecentOn
            AddCommandDefinition("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 372);   // File.RecentProjects
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 892);   // File.ReloadProject
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 893);   // File.ReopenProject
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 894);   // File.ReopenProjectInDynamicHelp
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 895);   // File.Reregister
            AddCommandDefinition("{CB3675B8-701E-4F56-9167-2714E167FF3F}", 12347); // Project.ReloadProject
            AddCommandDefinition("{CB3675B8-701E-4F56-9167-2714E167FF3F}", 12348); // Project.ReloadProjects
            AddCommandDefinition("{CB3675B8-701E-4F56-9167-2714E167FF3F}", 12349); // Project.ReopenProject
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 295);   // File'
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 296);   // File'
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 248);   // WebAddConnection'
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 249);   // Web.AddDataBase
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 250);   // Web.AddInstantDataBase
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 251);   // Web.AddNewFolderToSolution
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 213);   // Web.AddToSource
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 368);   // Web.ConfigurationFile
            AddCommandDefinition("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 1060);   // Web.Edit

            // Must run after every definition is added, since IsBuildCommand consults the list
            // while scanning; controls added to the IDE later are not collected.
            GetControlList();

            Logger.GetInstance().LogInfo1("Commands.CreateDisabledList - EXIT");
        }

        /// <summary>
        /// Registers one named command unless one with the same full name exists and clean mode is
        /// off; failures are logged and registration of the other commands goes on.
        /// </summary>
        private void AddCommand(string name, icon_indices icon)
        {
            Logger.GetInstance().LogInfo1("Commands.AddCommand - name = " + name);

            try
            {
                // An empty context list is passed by ref as AddNamedCommand2 requires.
                object[] contextGUIDS = new object[] { };

                string commandName = m_CommandPrefix + name;
                try
                {
                    if (m_Commands2.Item(commandName, -1) != null)
                    {
                        // In clean mode the old command is deleted and execution falls through to
                        // register it again; otherwise the existing registration is kept.
                        if (m_CleanCommands)
                            DeleteCommand(name);
                        else
                            return;
                    }
                }
                catch {}

                // The Supported and Enabled values are distinct flag bits, so their sum equals
                // their bitwise OR.
                m_Commands2.AddNamedCommand2(Connect.m_ConnectInstance.GetAddInInstance(), "EC" + name,
                    "", "", false,
                    icon,
                    ref contextGUIDS,
                    (int)EnvDTE.vsCommandStatus.vsCommandStatusSupported + (int)EnvDTE.vsCommandStatus.vsCommandStatusEnabled,
                    (int)EnvDTE80.vsCommandStyle.vsCommandStylePictAndText,
                    EnvDTE80.vsCommandControlType.vsCommandControlTypeButton);
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogError("Error: AddCommand failed for " + name + ": " + e.Message);
            }

            Logger.GetInstance().LogInfo1("Commands.AddCommand - EXIT");
        }

        /// <summary>
        /// Adds a control of the command to the add-in's menu (or its Help submenu), to popup when
        /// given (project commands also to the multi-project popup) and to the toolbar.
        /// </summary>
        private void AddCommandControls(string name, string caption, CommandBar popup, bool beginGroup, bool onToolbar, string tooltip, bool inHelpMenu)
        {
            // Targets, in order: the main add-in menu or Help submenu, the given popup, the
            // multi-project popup for project commands, and the toolbar. For example, BuildProject
            // goes to m_MenuBar, m_ProjectPopup, m_SelectionPopup and m_Toolbar. Each control is
            // appended at the end, so the call order in Startup is the item order.
            Logger.GetInstance().LogInfo1("Commands.AddCommandControls - name = " + name);

            List<CommandBar> commandBars = new List<CommandBar>();
            commandBars.Add(inHelpMenu ? m_SubMenuBar : m_MenuBar);
            if (popup != null)
            {
                commandBars.Add(popup);
            }
            // Project commands are mirrored into the multi-project popup so OnChange can rename
            // them there as well.
            if (popup != null && popup == m_ProjectPopup)
            {
                commandBars.Add(m_SelectionPopup);
            }
            if (onToolbar && m_Toolbar != null)
            {
                commandBars.Add(m_Toolbar);
            }

            foreach (CommandBar commandBar in commandBars)
            {
                try
                {
                    Command command = m_Commands2.Item(m_CommandPrefix + name, -1);
                    // The command is looked up for each bar; if AddCommand failed to register it,
                    // each bar logs its own error and gets no control.
                    CommandBarControl control = (CommandBarControl)command.AddControl(commandBar, commandBar.Controls.Count + 1);
                    control.Caption = caption;
                    control.TooltipText = tooltip;
                    control.BeginGroup = beginGroup;
                    m_CommandBarControls.Add(control);
                    // Only StartDebugging controls are tracked separately, for the caption switch
                    // in OnChangeDebugging.
                    if (name == m_StartDebugging)
                    {
                        m_StartDebuggingControls.Add(control);
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance().LogError("Error: AddCommandControls failed for " + name + ": " + e.Message);
                }
            }

            Logger.GetInstance().LogInfo1("Commands.AddCommandControls - EXIT");
        }

        /// <summary>
        /// Deletes a bar by name; a missing bar or a failed delete is logged as a warning and not
        /// rethrown.
        /// </summary>
        private void DeleteCommandBar(string commandbar)
        {
            Logger.GetInstance().LogInfo1("Commands.DeleteCommandBar - ENTER");

            try
            {
                CommandBar _commandBar = m_CommandBars[commandbar];
                if (_commandBar != null)
                {
                    _commandBar.Delete();
                }
            }
            catch
            {
                Logger.GetInstance().LogWarning("Error: DeleteCommandBar failed for " + commandbar);
            }

            Logger.GetInstance().LogInfo1("Commands.DeleteCommandBar - EXIT");
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            Logger.GetInstance().LogInfo1("Commands.Exec - ENTER");

            // Starts unhandled so the IDE keeps processing commands this add-in does not
            // recognise.
            handled = false;

            // Only the default execute option is acted on; other options leave handled false.
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                CommandHandler.command_type command = GetCommandType(commandName);
                if (command != CommandHandler.command_type.emake_none)
                {
                    handled = m_CommandHandler.Exec(command);
                }
             }

            Logger.GetInstance().LogInfo1("Commands.Exec - EXIT");
        }

        /// <summary>
        /// Maps a full IDE command name to the handler's command type, for example
        /// "GalneNia.Connect.ECClean" to emake_clean. Names without the prefix return emake_none
        /// silently.
        /// </summary>
        private CommandHandler.command_type GetCommandType(string commandName)
        {
            CommandHandler.command_type command = CommandHandler.command_type.emake_none;

            if (commandName.StartsWith(m_CommandPrefix))
            {
                string name = commandName.Substring(m_CommandPrefix.Length);

                if (name == m_Build)
                {
                    command = CommandHandler.command_type.emake_build;
                }
                else if (name == m_Rebuild)
                {
                    command = CommandHandler.command_type.emake_rebuild;
                }
                else if (name == m_Clean)
                {
                    command = CommandHandler.command_type.emake_clean;
                }
                else if (name == m_StartDebugging)
                {
                    command = CommandHandler.command_type.emake_start_debugging;
                }
                else if (name == m_BuildProject)
                {
                    command = CommandHandler.command_type.emake_build_project;
                }
                else if (name == m_RebuildProject)
                {
                    command = CommandHandler.command_type.emake_rebuild_project;
                }
                else if (name == m_CleanProject)
                {
                    command = CommandHandler.command_type.emake_clean_project;
                }
                else if (name == m_Cancel)
                {
                    command = CommandHandler.command_type.emake_cancel;
                }
                else if (name == m_Insight)
                {
                    command = CommandHandler.command_type.emake_einsight;
                }
                else if (name == m_Settings)
                {
                    command = CommandHandler.command_type.emake_settings;
                }
                else if (name == m_Help)
                {
                    command = CommandHandler.command_type.emake_help;
                }
                else if (name == m_About)
                {
                    command = CommandHandler.command_type.emake_about;
                }
                else
                {
                    // A name that carries the prefix but matches no short name is reported and
                    // also yields emake_none.
                    Main.m_MainInstance.Output("Error: Unknown command " + name);
                }
            }

            return command;
        }

        /// <summary>
        /// Renames the project items when the selected project changes.
        /// </summary>
        public void OnChange()
        {
            Logger.GetInstance().LogInfo2("Commands.OnChange - ENTER");

            // A nested call made while a change is being applied returns without doing anything.
            if (m_ChangeInProgress)
            {
                return;
            }

            m_ChangeInProgress = true;

            string selectedProjectName = "";
            m_CommandHandler.SetSelectedProjectName(ref selectedProjectName);

            // Renames only in the main add-in menu and the two project popups; toolbar captions
            // are not changed here.
            if (m_LastSelection != selectedProjectName)
            {
                RenameMenuItems(selectedProjectName, m_MenuBar);
                RenameMenuItems(selectedProjectName, m_ProjectPopup);
                RenameMenuItems(selectedProjectName, m_SelectionPopup);
                // Updated only after all three bars are renamed, because RenameMenuItems finds
                // each item by the caption built from the old value.
                m_LastSelection = selectedProjectName;
            }

            m_ChangeInProgress = false;

            Logger.GetInstance().LogInfo2("Commands.OnChange - EXIT");
        }

        /// <summary>
        /// Switches each StartDebugging control to the continue caption while the debugger is in
        /// break mode and back to the start caption in any other mode.
        /// </summary>
        public void OnChangeDebugging()
        {
            Logger.GetInstance().LogInfo2("Commands.OnChangeDebugging - START");

            foreach (CommandBarControl _commandBarControl in m_StartDebuggingControls)
            {
                if (m_DTE.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
                {
                    Logger.GetInstance().LogInfo1("m_StartDebuggingControls -Continue");
                    _commandBarControl.Caption = m_ContinueCaption;
                }
                else
                {
                    Logger.GetInstance().LogInfo1("m_StartDebuggingControls -Start");
                    _commandBarControl.Caption = m_StartDebuggingCaption;
                }
            }

            Logger.GetInstance().LogInfo2("Commands.OnChangeDebugging - EXIT");
        }


        /// <summary>
        /// Restores the toolbar state written by SaveToolbarPosition. Defaults apply when a value
        /// is absent: row 1, visible, enabled, top position.
        /// </summary>
        private void LoadToolbarPosition()
        {
            Logger.GetInstance().LogInfo1("Commands.LoadToolbarPosition - ENTER");

            if (m_Toolbar == null)
            {
                return;
            }

            try
            {
                // CreateSubKey opens the key under the current user, or creates it on first use,
                // so a missing key yields the defaults.
                RegistryKey subKey = Registry.CurrentUser.CreateSubKey(Main.m_MainInstance.GetRegistryRoot());
                if (subKey == null)
                {
                    Logger.GetInstance().LogError("Unable to CreateSubKey in LoadToolbarPosition");
                    return;
                }

                // The int casts throw if a stored value is not a DWORD; the catch logs it and
                // keeps whatever properties were already applied.
                m_Toolbar.RowIndex = (int)subKey.GetValue("RowIndex", 1);
                m_Toolbar.Visible = ((int)subKey.GetValue("Visible", 1) != 0);
                m_Toolbar.Enabled = ((int)subKey.GetValue("Enabled", 1) != 0);
                m_Toolbar.Position = (MsoBarPosition)subKey.GetValue("Position", MsoBarPosition.msoBarTop);
                // Left and Top are restored only for versions older than ecVS80, matching what
                // SaveToolbarPosition stores.
                if (Main.m_MainInstance.GetVSVersion() < Main.vs_versions.ecVS80)
                {
                    m_Toolbar.Left = (int)subKey.GetValue("Left", 0);
                    m_Toolbar.Top = (int)subKey.GetValue("Top", 0);
                }
                subKey.Close();
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogInfo1("Error in LoadToolbarPosition:" + e.Message);
            }

            Logger.GetInstance().LogInfo1("Commands.LoadToolbarPosition - EXIT");
        }

        /// <summary>
        /// Writes the toolbar state as DWORDs, with booleans as 1 or 0. It has no catch of its own,
        /// so CleanUp wraps the call.
        /// </summary>
        private void SaveToolbarPosition()
        {
            Logger.GetInstance().LogInfo1("Commands.SaveToolbarPosition - ENTER");

            if (m_Toolbar == null)
            {
                return;
            }

            RegistryKey subKey = Registry.CurrentUser.CreateSubKey(Main.m_MainInstance.GetRegistryRoot());
            if (subKey == null)
            {
                Logger.GetInstance().LogError("Unable to CreateSubKey in SaveToolbarPosition");
                return;
            }
            subKey.SetValue("RowIndex", m_Toolbar.RowIndex, RegistryValueKind.DWord);
            subKey.SetValue("Visible", m_Toolbar.Visible ? 1 : 0, RegistryValueKind.DWord);
            subKey.SetValue("Enabled", m_Toolbar.Enabled ? 1 : 0, RegistryValueKind.DWord);
            subKey.SetValue("Position", (int)m_Toolbar.Position, RegistryValueKind.DWord);
            if (Main.m_MainInstance.GetVSVersion() < Main.vs_versions.ecVS80)
            {
                subKey.SetValue("Left", m_Toolbar.Left, RegistryValueKind.DWord);
                subKey.SetValue("Top", m_Toolbar.Top, RegistryValueKind.DWord);
            }
            subKey.Close();

            Logger.GetInstance().LogInfo1("Commands.SaveToolbarPosition - EXIT");
        }

        /// <summary>
        /// Refreshes enabled states each time QueryStatus runs. IDE controls in m_BuildItems follow
        /// the build state, and toolbar controls are classified by caption.
        /// </summary>
        public void EnableControls()
        {
            Logger.GetInstance().LogInfo2("Commands.EnableControls - ENTER");

            if (m_QueryInProgress)
            {
                return;
            }

            m_QueryInProgress = true;

            // Read once so every control in this pass sees the same build state.
            bool inProgress = InProgress();

            // IDE menu entries in the disabled list are disabled while a build is running
            foreach (CommandBarControl _control in m_BuildItems)
            {
               _control.Enabled = !inProgress;
            }

            // Solution menu: m_Toolbar stays null when Startup failed to create it.
            if (m_Toolbar != null)
            foreach (CommandBarControl _control in m_Toolbar.Controls)
            {
                // Toolbar controls are identified only by caption. The project items carry their
                // "%1"-substituted captions, so they reach the selection check below.
                string caption = _control.Caption;
                bool enable = false;
                if (caption == m_SettingsCaption)
                {
                    enable = (m_DTE.Solution.IsOpen && Main.m_MainInstance.IsOpen());
                }
                else if (caption == m_CancelCaption)
                {
                    // Cancel is enabled only while a build runs; while one runs, every caption
                    // other than Settings, Cancel, About and Help stays disabled.
                    enable = inProgress;
                }
                else if (caption == m_AboutCaption || caption == m_HelpCaption)
                {
                    enable = true;
                }
                else if (!inProgress)
                {
                    if (caption == m_BuildCaption || caption == m_RebuildCaption || caption == m_CleanCaption)
                    {
                        // Build, Rebuild and Clean are always enabled if
                        // the solution is open and eMake options are ok
                        enable = (m_DTE.Solution.IsOpen && Main.m_MainInstance.IsOpen());
                    }
                    else
                    {
                        // Specific project related commands (Start Debugging, Build, Rebuild and Clean [Project])
                        // are enabled if a selection is made and the solution is open and eMake options are ok
                        enable = (m_CommandHandler.GetSelectedProjects().Count > 0 && (m_DTE.Solution.IsOpen && Main.m_MainInstance.IsOpen()));
                    }
                }

                // Settings needs an open solution and Main.IsOpen(); Help and About are enabled in
                // every state.
                _control.Enabled = enable;
            }

            m_QueryInProgress = false;

            Logger.GetInstance().LogInfo2("Commands.EnableControls - EXIT");
        }

        /// <summary>
        /// These accessors forward to the handler, which owns the launcher, the version strings and
        /// the build state.
        /// </summary>
        public Launcher GetLauncher()
        {
            return m_CommandHandler.GetLauncher();
        }

        public string GetEmakeVersion()
        {
            return m_CommandHandler.GetEmakeVersion();
        }

        public string GetInsightVersion()
        {
            return m_CommandHandler.GetInsightVersion();
        }

        public bool InProgress()
        {
            return m_CommandHandler.InProgress();
        }

        /// <summary>
        /// Finds each project item by the caption built from m_LastSelection and rewrites it with
        /// projectName. For example, with "Build %1", old "A" and new "B", the item "Build A"
        /// becomes "Build B". The first item it fails to find ends the work for that bar, and the
        /// failure is logged.
        /// </summary>
        private void RenameMenuItems(string projectName, CommandBar commandBar)
        {
            Logger.GetInstance().LogInfo2("Commands.RenameMenuItems - ENTER");

            // Null only before Startup assigns it, when there are no items to rename.
            if (m_LastSelection == null)
                return;

            try
            {
                CommandBarControls controls = commandBar.Controls;

                string temp = m_BuildProjectCaption.Replace("%1", m_LastSelection);
                CommandBarControl _control1 = controls[temp];
                temp = m_BuildProjectCaption.Replace("%1", projectName);
                _control1.Caption = temp;
                
                temp = m_RebuildProjectCaption.Replace("%1", m_LastSelection);
                CommandBarControl _control2 = controls[temp];
                temp = m_RebuildProjectCaption.Replace("%1", projectName);
                _control2.Caption = temp;
                
                temp = m_CleanProjectCaption.Replace("%1", m_LastSelection);
                CommandBarControl _control3 = controls[temp];
                temp = m_CleanProjectCaption.Replace("%1", projectName);
                _control3.Caption = temp;
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogError("Commands.RenameMenuItems: Failure to change menu item to '" + projectName + "': " + e.Message);
            }

            Logger.GetInstance().LogInfo2("Commands.RenameMenuItems - EXIT");
        }



        /// <summary>
        /// Saves the toolbar placement first, while the toolbar still exists, then deletes the
        /// add-in's controls and finally its bars.
        /// </summary>
        public void CleanUp()
        {
            Logger.GetInstance().LogInfo1("Commands.CleanUp - ENTER");
                   
            // Save toolbar position. A registry error is logged and the clean-up goes on.
            try
            {
                SaveToolbarPosition();
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogError("Error in SaveToolbarPosition:" + e.Message);
            }
       
            // Each failure is logged and the loop goes on, so one stale control does not stop
            // removal of the rest.
            foreach (CommandBarControl _control in m_CommandBarControls)
            {
                if (_control != null)
                {
                    try
                    {
                        Logger.GetInstance().LogInfo1("Removing " + _control.Caption);

                        _control.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().LogError("CommandBarControl - CleanUp " + _control.Caption + ": " + e.Message);
                    }
                }
            }

            Logger.GetInstance().LogInfo1("Removing CommandBars");

            // Reverse order deletes the Help submenu, added last, before m_MenuBar, which contains
            // its popup.
            for (int i = m_CommandBarList.Count - 1; i >= 0; i--)
            {
                CommandBar _commandBar = m_CommandBarList[i];

                if (_commandBar != null)
                {
                    try
                    {
                        Logger.GetInstance().LogInfo1("Removing " + _commandBar.Name);
                        _commandBar.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().LogError("CommandBar - CleanUp " + _commandBar.Name + ": " + e.Message);
                    }
                }
            }

            Logger.GetInstance().LogInfo1("Commands.CleanUp - EXIT");
        }

        /// <summary>
        /// Walks a bar depth-first, descending into every popup, and collects the controls whose
        /// guid and id are in m_CommandDefinitions.
        /// </summary>
        private void GetControlList(CommandBar commandBar)
        {
            Logger.GetInstance().LogInfo2("Commands.GetControlList - ENTER");
            
            CommandBarControls _commandBarControls = commandBar.Controls;
            for (int i = 0; i < _commandBarControls.Count; i++)
            {
                // Control collections are 1-based, hence i + 1.
                CommandBarControl _commandBarControl = _commandBarControls[i + 1];

                if (_commandBarControl.Type == MsoControlType.msoControlPopup)
                {                   
                    CommandBar _subCommandBar = ((CommandBarPopup)_commandBarControl).CommandBar;
                    if (_subCommandBar != null)
                    {
                        GetControlList(_subCommandBar);
                    }
                }
                else
                {
                    try
                    {
                        string name;
                        int id;
                        // Controls with no command behind them make CommandInfo throw; the empty
                        // catch skips them.
                        m_Commands2.CommandInfo(_commandBarControl, out name, out id);

                        if (IsBuildCommand(name, id))
                        {
                            m_BuildItems.Add(_commandBarControl);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            Logger.GetInstance().LogInfo2("Commands.GetControlList - EXIT");
        }

        // Write all commands to a file
        private void ShowCommands()
        {
            // Writes one line for each named IDE command in the form AddCommandDefinition("guid",
            // id); //name, ready to copy into CreateDisabledList.
            Logger.GetInstance().LogInfo1("Commands.ShowCommands - ENTER");

            StreamWriter writer = new StreamWriter("C:\\menus.txt", false, System.Text.Encoding.Default);
            if (writer == null)
            {
                return;
            }

            Main.AddText(writer, "Commands:" + Environment.NewLine);

            for (int j = 0; j < m_Commands2.Count; j++)
            {
                Command _command = m_Commands2.Item(j + 1, -1);

                // Commands with an empty name are left out.
                if (_command.Name.Length > 0)
                {
                    try
                    {
                        Main.AddText(writer, "AddCommandDefinition(\"");
                        Main.AddText(writer, _command.Guid);
                        Main.AddText(writer, "\", ");
                        Main.AddText(writer, _command.ID.ToString());
                        Main.AddText(writer, "); //");
                        Main.AddText(writer, _command.Name);
                        Main.AddText(writer, Environment.NewLine);
                    }
                    catch (IOException e)
                    {
                        Main.m_MainInstance.Output("File Error:" + e.Message);
                    }
                }
            }

            writer.Close();

            Logger.GetInstance().LogInfo1("Commands.ShowCommands - EXIT");
        }

        // Write the controls of one command bar to a file
        private void ShowCommandBar(CommandBar bar)
        {
            // Writes one line for each control with a non-empty caption, as "Control=<caption>
            // Instance=<id>", overwriting the file on every call.
            Logger.GetInstance().LogInfo1("Commands.ShowCommandBar - ENTER name=" + bar.Name);

            StreamWriter writer = new StreamWriter("C:\\commandbar.txt", false, System.Text.Encoding.Default);
            if (writer == null)
            {
                return;
            }

            Main.AddText(writer, "CommandBar:" + bar.Name + Environment.NewLine);

            for (int j = 0; j < bar.Controls.Count; j++)
            {
                CommandBarControl _control = bar.Controls[j + 1];

                if (_control.Caption.Length > 0)
                {
                    try
                    {
                        Main.AddText(writer, "Control=");
                        Main.AddText(writer, _control.Caption);
                        Main.AddText(writer, " Instance=");
                        Main.AddText(writer, _control.Id.ToString());
                        Main.AddText(writer, Environment.NewLine);
                    }
                    catch (IOException e)
                    {
                        Main.m_MainInstance.Output("File Error:" + e.Message);
                    }
                }
            }

            writer.Close();

            Logger.GetInstance().LogInfo1("Commands.ShowCommandBar - EXIT");
        }

        /// <summary>
        /// Scans every IDE command bar, indexes 1 to Count, through the recursive overload.
        /// </summary>
        private void GetControlList()
        {
            Logger.GetInstance().LogInfo1("Commands.GetControlList - ENTER");

            for (int j = 0; j < m_CommandBars.Count; j++)
            {
                CommandBar _commandBar = m_CommandBars[j + 1];

                GetControlList(_commandBar);
            }

            Logger.GetInstance().LogInfo1("Commands.GetControlList - EXIT");
        }

        /// <summary>
        /// Deletes the prefixed command if it exists; any failure is ignored.
        /// </summary>
        private void DeleteCommand(string command)
        {
            Logger.GetInstance().LogInfo1("Commands.DeleteCommand - ENTER");

            try
            {
                string commandName = m_CommandPrefix + command;
                Command _command = m_Commands2.Item(commandName, -1);
                if (_command != null)
                {
                    _command.Delete();
                }
            }
            catch
            {
            }

            Logger.GetInstance().LogInfo1("Commands.DeleteCommand - EXIT");
        }

        /// <summary>
        /// Reports status only when no text is requested, and only for this add-in's commands; for
        /// anything else status is left as the IDE passed it.
        /// </summary>
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            Logger.GetInstance().LogInfo2("Commands.QueryStatus - ENTER");

            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                CommandHandler.command_type command = GetCommandType(commandName);
                if (command != CommandHandler.command_type.emake_none)
                {
                    // Supported is set first, and Enabled is added only when the handler allows
                    // the command.
                    status = vsCommandStatus.vsCommandStatusSupported;
                    if (m_CommandHandler.IsEnabled(command))
                    {
                        status |= vsCommandStatus.vsCommandStatusEnabled;
                    }
                }
            }

            // Runs on every query, whatever the command, so the build-sensitive IDE items and the
            // toolbar are re-evaluated each time the IDE polls.
            EnableControls();

            Logger.GetInstance().LogInfo2("Commands.QueryStatus - EXIT");
        }

        public void SetMenuBarButton(bool value)
        {
            Logger.GetInstance().LogInfo2("Commands.SetMenuBarButton - ENTER");

            // Needs Startup to have found m_MenuBarButton.
            m_MenuBarButton.Visible = value;

            Logger.GetInstance().LogInfo2("Commands.SetMenuBarButton - EXIT");
        }

        public bool IsBuildCommand(string guid, int id)
        {
            Logger.GetInstance().LogInfo2("Commands.IsBuildCommand - ENTER");

            // Key built exactly as in AddCommandDefinition, so a control counts as a build command
            // only if its guid text and id both match a listed pair.
            string key = guid + id.ToString();
            if (m_CommandDefinitions.Contains(key))
            {
                return true;
            }

            Logger.GetInstance().LogInfo2("Commands.IsBuildCommand - EXIT");
            return false;
        }


    }
}
