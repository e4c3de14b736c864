/*
 * Collects the path-bearing build settings of Visual C++ projects and single source files for the
 * active solution configuration, and expands macros in expressions through the project system.
 * Initialize must run first, because every lookup goes through the stored DTE. getProjectConfig
 * turns the active solution configuration into a "Config|Platform" key. That key selects the
 * VCConfiguration, VCPlatform or VCFileConfiguration to read. The per-tool readers report each
 * setting through GetProperty, which appends a "CATEGORY|name|value" string to the shared
 * mLocations list. Both location methods clear and return that same list instance, so a caller's
 * earlier result changes on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using System.IO;
using Microsoft.VisualStudio.VCProjectEngine;

namespace ObteTec
{
    public class VSApi
    {
		/// <summary>
		/// The integer value of each member indexes category_type, so the order of members must
		/// match the order of the array's strings.
		/// </summary>
		private enum categories : int
		{
			CATEGORY_FILE,
			CATEGORY_DIRECTORY,
			CATEGORY_EITHER
		}

		private DTE mDTE;
		/// <summary>
		/// Stays null unless Initialize was given a log file; Log then writes nothing.
		/// </summary>
		private StreamWriter mLog;
		/// <summary>
		/// Shared result buffer. GetProjectLocations and GetProjectItemLocations clear it on entry
		/// and return this same instance rather than a copy.
		/// </summary>
		private List<string> mLocations = new List<string>();

		/// <summary>
		/// Prefix for property names set per tool in GetProjectLocations; when non-empty,
		/// GetProperty joins it to the name with a dot.
		/// </summary>
		private string mField = "";

		/// <summary>
		/// Text written for each categories member, read by casting the enum to int as an index.
		/// </summary>
		private string[] category_type = new string[] {
			"FILE",
			"DIRECTORY",
			"EITHER"
		};

		public VSApi()
        {
        }

        /// <summary>
        /// A StreamWriter built from a path creates the file or overwrites an existing one. The
        /// start marker is therefore the first line of a fresh log.
        /// </summary>
        public void Initialize(DTE dte, string logfile = null)
        {
			if (logfile != null)
			{
				mLog = new StreamWriter(logfile);
			}

			mDTE = dte;

			Log("VSApi LOG START");
		}

        /// <summary>
        /// Close is harmless to repeat. Once mLog is null, both its Log call and its close step do
        /// nothing.
        /// </summary>
        ~VSApi()
        {
            Close();
        }

        public void Close()
        {
            // Logged before the writer is closed, so the end marker still reaches the file.
            Log("VSApi LOG END");

			if (mLog != null)
			{
				mLog.Close();
				mLog = null;
			}
		}

        private void Log(string message)
        {
			if (mLog != null)
			{
				mLog.WriteLine(message);
				// Flushing after each line puts entries on disk even if Close is never reached.
				mLog.Flush();
			}
		}

        public int GetVSVersion()
        {
            return 9;
        }

        /// <summary>
        /// Worked example: a project named "Foo" whose context has ProjectName "src\Foo.vcproj",
        /// ConfigurationName "Debug" and PlatformName "Win32". The result is "Debug|Win32", or just
        /// "Win32" when platform_only is true.
        /// </summary>
        private string getProjectConfig(string projectName, bool platform_only = false)
        {
			var SolutionBuild = mDTE.Solution.SolutionBuild;
			var Configurations = SolutionBuild.SolutionConfigurations;

			var active = SolutionBuild.ActiveConfiguration;
			// The project's own context of the active solution configuration, else the first one.
			var Context = active.SolutionContexts.Item(1);
			// Compares the file name without extension to projectName. If several contexts match,
			// the last one wins.
			foreach (SolutionContext context in active.SolutionContexts)
			{
				if (Path.GetFileNameWithoutExtension(context.ProjectName) == projectName)
				{
					Context = context;
				}
			}
			if (platform_only)
			{
				return Context.PlatformName;
			}
			else
			{
				// Adding a char to a string concatenates, so the separator is a literal '|', the
				// form in which the configuration collections are keyed here.
				return Context.ConfigurationName + '|' + Context.PlatformName;
			}
        }

		/// <summary>
		/// Expands macros in expr using the project's configuration for the active solution
		/// configuration. A project that is not a C++ project gets expr back unchanged.
		/// </summary>
		public string EvaluateProject(Project project, string expr)
		{
			var vc_project = project.Object as VCProject;
			if (vc_project == null)
			{
				Log("not a VCProject");
				return expr;
			}

			var vc_configuration = this.GetVCConfiguration(vc_project);
			if (vc_configuration == null)
			{
				Log("no configuration for the active key");
				// As for a project that is not a C++ project, the expression comes back unexpanded.
				return expr;
			}
			var result = vc_configuration.Evaluate(expr);
			this.Log("EvaluateProject " + expr + "=" + result);
			return result;
		}

		public string EvaluateProjectItem(ProjectItem project_item, string expr)
		{
			// Without a '$' there is no macro to expand, so the COM lookups below are skipped.
			if (!expr.Contains('$'))
			{
				return expr;
			}

			// Every step below falls back to returning expr as it came in, so a failed lookup
			// never throws from here.
			var project_item2 = project_item.Object as VCProjectItem;
			if (project_item2 == null)
			{
				return expr;
			}

			var vc_file = project_item2 as VCFile;
			if (vc_file == null)
			{
				return expr;
			}

			var file_configurations = vc_file.FileConfigurations as IVCCollection;
			if (file_configurations == null)
			{
				return expr;
			}

			var parent_project = project_item.ContainingProject as Project;
			if (parent_project == null)
			{
				return expr;
			}

			// The file's configuration is chosen with the key of its containing project, so the
			// file is read in that project's active configuration.
			var file_config = file_configurations.Item(getProjectConfig(parent_project.Name)) as VCFileConfiguration;
			if (file_config == null)
			{
				return expr;
			}

			var result = file_config.Evaluate(expr);
			this.Log("EvaluateProjectItem " + expr + "=" + result);
			return result;
		}

		/// <summary>
		/// Looks up the VCConfiguration by its "Config|Platform" key; the result is null when the
		/// found item is not a VCConfiguration.
		/// </summary>
		public VCConfiguration GetVCConfiguration(VCProject project)
		{
			var collection = project.Configurations as IVCCollection;
			return collection.Item(getProjectConfig(project.Name)) as VCConfiguration;
		}

		/// <summary>
		/// Records one entry rather than returning a value. Example: category DIRECTORY, mField
		/// "MIDL", name "OutputDirectory" and value "$(IntDir)" give
		/// "DIRECTORY|MIDL.OutputDirectory|$(IntDir)". The value is stored as read, with macros
		/// left unexpanded.
		/// </summary>
		private void GetProperty(string name, string value, categories category = categories.CATEGORY_FILE)
		{
			if (mField.Length > 0)
			{
				name = mField + '.' + name;
			}
			mLocations.Add(category_type[(int)category] + '|' + name + '|' + value);
			this.Log("GetProperty: '" + category_type[(int)category] + '|' + name + '|' + value + "'");
		}

		/// <summary>
		/// The shown callers already pass an object cast to this tool type, so the exception here
		/// is not reached from them.
		/// </summary>
		private void GetVCResourceCompilerToolProperties(object tool)
		{
			this.Log("GetVCResourceCompilerToolProperties");
			var rct = tool as VCResourceCompilerTool;
			if (rct == null)
			{
				throw new Exception("NOT VCResourceCompilerTool");
			}
			GetProperty("AdditionalIncludeDirectories", rct.AdditionalIncludeDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("ResourceOutputFileName", rct.ResourceOutputFileName);
		}

		private void GetVCManagedResourceCompilerToolProperties(object tool)
		{
			this.Log("GetVCManagedResourceCompilerToolProperties");
			var rct = tool as VCManagedResourceCompilerTool;
			if (rct == null)
			{
				throw new Exception("NOT VCManagedResourceCompilerTool");
			}
			GetProperty("OutputFileName", rct.OutputFileName);
			GetProperty("ResourceFileName", rct.ResourceFileName);
		}

		private void GetVCCLCompilerToolProperties(object tool)
		{
			this.Log("GetVCCLCompilerToolProperties");
			var cct = tool as VCCLCompilerTool;
			if (cct == null)
			{
				throw new Exception("NOT VCCLCompilerTool");
			}
			GetProperty("AdditionalIncludeDirectories", cct.AdditionalIncludeDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("AdditionalUsingDirectories", cct.AdditionalUsingDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("PrecompiledHeaderFile", cct.PrecompiledHeaderFile);
			GetProperty("PrecompiledHeaderThrough", cct.PrecompiledHeaderThrough);
			// The three entries marked EITHER are not placed in one category, because their value
			// can name either a file or a directory.
			GetProperty("AssemblerListingLocation", cct.AssemblerListingLocation, categories.CATEGORY_EITHER);
			GetProperty("ObjectFile", cct.ObjectFile, categories.CATEGORY_EITHER);
			GetProperty("ProgramDataBaseFileName", cct.ProgramDataBaseFileName, categories.CATEGORY_EITHER);
			GetProperty("BrowseInformationFile", cct.BrowseInformationFile);
			GetProperty("XMLDocumentationFileName", cct.XMLDocumentationFileName);
			GetProperty("ForcedIncludeFiles", cct.ForcedIncludeFiles);
			GetProperty("ForcedUsingFiles", cct.ForcedUsingFiles);
		}

		private void GetVCCustomBuildToolProperties(object tool)
		{
			this.Log("GetVCCustomBuildToolProperties");
			var cbt = tool as VCCustomBuildTool;
			if (cbt == null)
			{
				throw new Exception("NOT VCCustomBuildTool");
			}
			GetProperty("AdditionalDependencies", cbt.AdditionalDependencies);
			GetProperty("Outputs", cbt.Outputs);
		}

		private void GetVCMidlToolProperties(object tool)
		{
			this.Log("GetVCMidlToolProperties");
			var mt = tool as VCMidlTool;
			if (mt == null)
			{
				throw new Exception("NOT VCMidlTool");
			}
			GetProperty("AdditionalIncludeDirectories", mt.AdditionalIncludeDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("OutputDirectory", mt.OutputDirectory, categories.CATEGORY_DIRECTORY);
			GetProperty("TypeLibraryName", mt.TypeLibraryName);
			GetProperty("HeaderFileName", mt.HeaderFileName);
			GetProperty("DLLDataFileName", mt.DLLDataFileName);
			GetProperty("InterfaceIdentifierFileName", mt.InterfaceIdentifierFileName);
			GetProperty("ProxyFileName", mt.ProxyFileName);
			// Recorded under the default FILE category like the other MIDL output names.
			GetProperty("RedirectOutputAndErrors", mt.RedirectOutputAndErrors);
		}

		private void GetVCLibrarianToolProperties(object tool)
		{
			this.Log("GetVCLibrarianToolProperties");
			var lt = tool as VCLibrarianTool;
			if (lt == null)
			{
				throw new Exception("NOT VCLibrarianTool");
			}
			GetProperty("AdditionalDependencies", lt.AdditionalDependencies);
			GetProperty("AdditionalLibraryDirectories", lt.AdditionalLibraryDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("ModuleDefinitionFile", lt.ModuleDefinitionFile);
		}

		private void GetVCLinkerToolProperties(object tool)
		{
			this.Log("GetVCLinkerToolProperties");
			var lt = tool as VCLinkerTool;
			if (lt == null)
			{
				throw new Exception("NOT VCLinkerTool");
			}
			GetProperty("OutputFile", lt.OutputFile);
			GetProperty("AddModuleNamesToAssembly", lt.AddModuleNamesToAssembly);
			GetProperty("EmbedManagedResourceFile", lt.EmbedManagedResourceFile);
			GetProperty("AdditionalLibraryDirectories", lt.AdditionalLibraryDirectories, categories.CATEGORY_DIRECTORY);
			GetProperty("ModuleDefinitionFile", lt.ModuleDefinitionFile);
			GetProperty("MergedIDLBaseFileName", lt.MergedIDLBaseFileName);
			GetProperty("TypeLibraryFile", lt.TypeLibraryFile);
			GetProperty("ProgramDatabaseFile", lt.ProgramDatabaseFile);
			GetProperty("MapFileName", lt.MapFileName);
			GetProperty("ImportLibrary", lt.ImportLibrary);
			GetProperty("AssemblyLinkResource", lt.AssemblyLinkResource);
			GetProperty("ManifestFile", lt.ManifestFile);
			GetProperty("AdditionalDependencies", lt.AdditionalDependencies);
			GetProperty("MidlCommandFile", lt.MidlCommandFile);
			GetProperty("KeyFile", lt.KeyFile);
			// Only the two directory-list settings of the linker use the DIRECTORY category; all
			// other entries are FILE.
			GetProperty("ProfileGuidedDatabase", lt.ProfileGuidedDatabase);
		}

		private void GetVCXDCMakeToolProperties(object tool)
		{
			this.Log("GetVCXDCMakeToolProperties");
			var dt = tool as VCXDCMakeTool;
			if (dt == null)
			{
				throw new Exception("No VCXDCMakeTool");
			}
			GetProperty("AdditionalDocumentFiles", dt.AdditionalDocumentFiles);
			GetProperty("OutputDocumentFile", dt.OutputDocumentFile);
		}

		private void GetVCXMLDataGeneratorToolProperties(object tool)
		{
			this.Log("GetVCXMLDataGeneratorToolProperties");
			var xt = tool as VCXMLDataGeneratorTool;
			if (xt == null)
			{
				throw new Exception("NOT VXMLDataGeneratorTool");
			}
			GetProperty("Output", xt.Output);
		}

		private void GetVCBscMakeToolProperties(object tool)
		{
			this.Log("GetVCBscMakeToolProperties");
			var bt = tool as VCBscMakeTool;
			if (bt == null)
			{
				throw new Exception("NOT VCBscMakeTool");
			}
			GetProperty("OutputFile", bt.OutputFile);
		}

		private void GetVCManifestToolProperties(object tool)
		{
			this.Log("GetVCManifestToolProperties");
			var mt = tool as VCManifestTool;
			if (mt == null)
			{
				throw new Exception("NOT VCManifestTool");
			}
			GetProperty("AdditionalManifestFiles", mt.AdditionalManifestFiles);
			GetProperty("OutputManifestFile", mt.OutputManifestFile);
			GetProperty("InputResourceManifests", mt.InputResourceManifests);
			GetProperty("TypeLibraryFile", mt.TypeLibraryFile);
			GetProperty("RegistrarScriptFile", mt.RegistrarScriptFile);
			GetProperty("ComponentFileName", mt.ComponentFileName);
			GetProperty("ReplacementsFile", mt.ReplacementsFile);
			GetProperty("UpdateFileHashesSearchPath", mt.UpdateFileHashesSearchPath, categories.CATEGORY_DIRECTORY);
			GetProperty("DependencyInformationFile", mt.DependencyInformationFile);
			GetProperty("ManifestResourceFile", mt.ManifestResourceFile);
		}

		/// <summary>
		/// Returns null for a project that is not a C++ project, for one with no matching
		/// configuration, or for one with no tool collection. Otherwise it returns the shared list
		/// filled in the order the settings are read.
		/// </summary>
		public List<string> GetProjectLocations(Project project)
		{
			this.mLocations.Clear();
			this.Log("GetLocations for Project '" + project.Name + "'");
			var vc_project = project.Object as VCProject;
			if (vc_project == null)
			{
				return null;
			}

			var vc_configuration = GetVCConfiguration(vc_project);
			if (vc_configuration == null)
			{
				return null;
			}

			this.Log("VC++ Directories");

			GetProperty("BuildLogFile", vc_configuration.BuildLogFile);
			// Platforms are keyed by platform name alone, so getProjectConfig is asked for just
			// the platform, for example "Win32".
			var platform = (vc_project.Platforms as IVCCollection).Item(getProjectConfig(project.Name, true)) as VCPlatform;
			if (platform != null)
			{
				// These directory lists are added only when the platform lookup succeeds;
				// otherwise the list goes on to the tools without them.
				GetProperty("ExcludeDirectories", platform.ExcludeDirectories, categories.CATEGORY_DIRECTORY);
				GetProperty("IncludeDirectories", platform.IncludeDirectories, categories.CATEGORY_DIRECTORY);
				GetProperty("ReferenceDirectories", platform.ReferenceDirectories, categories.CATEGORY_DIRECTORY);
				GetProperty("LibraryDirectories", platform.LibraryDirectories, categories.CATEGORY_DIRECTORY);
				GetProperty("ExecutableDirectories", platform.ExecutableDirectories, categories.CATEGORY_DIRECTORY);
				GetProperty("SourceDirectories", platform.SourceDirectories, categories.CATEGORY_DIRECTORY);
			}

			var tools = vc_configuration.Tools as IVCCollection;
			if (tools == null)
			{
				return null;
			}

			// Each tool is tested against the types in order and handled by the first match. Tools
			// logged as not handled add no entries.
			foreach (var _tool in tools)
			{
				// Reset per tool so a tool that adds nothing cannot inherit the previous tool's
				// prefix.
				mField = "";
				if (_tool != null)
				{
					this.Log("Processing tool:" + _tool);
				}
				else
				{
					this.Log("TOOL IS NULL!");
					continue;
				}

				var linker_tool = _tool as VCLinkerTool;
				if (linker_tool != null)
				{
					mField = "Linker";
					GetVCLinkerToolProperties(linker_tool);
					continue;
				}

				var librarian_tool = _tool as VCLibrarianTool;
				if (librarian_tool != null)
				{
					mField = "Librarian";
					GetVCLibrarianToolProperties(librarian_tool);
					continue;
				}

				var browse_info_tool = _tool as VCBscMakeTool;
				if (browse_info_tool != null)
				{
					mField = "BrowseInfo";
					GetVCBscMakeToolProperties(browse_info_tool);
					continue;
				}

				if (_tool as VCCustomBuildTool != null)
				{
					this.Log("VCCustomBuildTool not handled at project level");
					continue;
				}

				if (_tool as VCPreBuildEventTool != null)
				{
					this.Log("VCPreBuildEventTool not handled at project level");
					continue;
				}

				if (_tool as VCPreLinkEventTool != null)
				{
					this.Log("VCPreLinkEventTool not handled at project level");
					continue;
				}

				if (_tool as VCPostBuildEventTool != null)
				{
					this.Log("VCPostBuildEventTool not handled at project level");
					continue;
				}

				if (_tool as VCXMLDataGeneratorTool != null)
				{
					this.Log("VCXMLDataGeneratorTool not handled at project level");
					continue;
				}

				var managed_resource_tool = _tool as VCManagedResourceCompilerTool;
				if (managed_resource_tool != null)
				{
					mField = "ManagedResources";
					GetVCManagedResourceCompilerToolProperties(managed_resource_tool);
					continue;
				}

				var resource_tool = _tool as VCResourceCompilerTool;
				if (resource_tool != null)
				{
					mField = "Resources";
					GetVCResourceCompilerToolProperties(resource_tool);
					continue;
				}

				if (_tool as VCWebDeploymentTool != null)
				{
					this.Log("VCWebDeploymentTool not handled at project level");
					continue;
				}

				if (_tool as VCCustomBuildRule != null)
				{
					this.Log("VCCustomBuildRule not handled at project level");
					continue;
				}

				if (_tool as VCAppVerifierTool != null)
				{
					this.Log("VCAppVerifierTool not handled at project level");
					continue;
				}

				var xml_doc_gen_tool = _tool as VCXDCMakeTool;
				if (xml_doc_gen_tool != null)
				{
					mField = "XMLDocGen";
					GetVCXDCMakeToolProperties(xml_doc_gen_tool);
					continue;
				}

				var midl_tool = _tool as VCMidlTool;
				if (midl_tool != null)
				{
					mField = "MIDL";
					GetVCMidlToolProperties(midl_tool);
					continue;
				}

				if (_tool as VCFxCopTool != null)
				{
					this.Log("VCFxCopTool not handled at project level");
					continue;
				}

				if (_tool as VCALinkTool != null)
				{
					this.Log("VCALinkTool not handled at project level");
					continue;
				}

				var manifest_tool = _tool as VCManifestTool;
				if (manifest_tool != null)
				{
					mField = "ManifestTool";
					GetVCManifestToolProperties(manifest_tool);
					continue;
				}

				if (_tool as VCNMakeTool != null)
				{
					this.Log("VCNMakeTool not handled at project level");
					continue;
				}

				var c_tool = _tool as VCCLCompilerTool;
				if (c_tool != null)
				{
					mField = "C/C++";
					GetVCCLCompilerToolProperties(c_tool);
					continue;
				}

				// An unknown tool type is only logged and adds no entries.
				this.Log("Tool " + _tool + " not recognized");
			}

			// Same instance as mLocations, so the next call clears and refills the list the caller
			// holds.
			return mLocations;
		}

		/// <summary>
		/// Reads the settings of the single tool that builds this file in its project's active
		/// configuration. Entries carry no prefix, because mField is cleared. Any failed lookup is
		/// thrown and caught below, so the caller gets a list holding one error entry instead of an
		/// exception.
		/// </summary>
		public List<string> GetProjectItemLocations(ProjectItem project_item)
		{
			this.mLocations.Clear();
			this.Log("GetProjectItemLocations for Project Item '" + project_item.Name + "'");
			mField = "";

			try
			{
				var project_item2 = project_item.Object as VCProjectItem;
				if (project_item2 == null)
				{
					throw new Exception("No VCProjectItem");
				}

				var vc_file = project_item2 as VCFile;
				if (vc_file == null)
				{
					throw new Exception("No VCFile");
				}

				var file_configurations = vc_file.FileConfigurations as IVCCollection;
				if (file_configurations == null)
				{
					throw new Exception("No IVCCollection");
				}

				var parent_project = project_item.ContainingProject as Project;
				if (parent_project == null)
				{
					throw new Exception("No VCProject parent");
				}

				var file_config = file_configurations.Item(getProjectConfig(parent_project.Name)) as VCFileConfiguration;
				if (file_config == null)
				{
					throw new Exception("No VCFileConfiguration");
				}

				// EXCLUDE FILES WHICH WON'T BE BUILT
				if (file_config.ExcludedFromBuild)
				{
					// A file excluded from the build yields null, not an empty list, so callers
					// can tell it apart from a file with no settings.
					return null;
				}

				var tool = file_config.Tool;

				var cl_tool = tool as VCCLCompilerTool;
				if (cl_tool != null)
				{
					GetVCCLCompilerToolProperties(cl_tool);
					return mLocations;
				}

				var rc_tool = tool as VCResourceCompilerTool;
				if (rc_tool != null)
				{
					GetVCResourceCompilerToolProperties(rc_tool);
					return mLocations;
				}

				// The tool types that are only logged do not return. The checks go on, so such a
				// tool reaches the final "not recognized" log and yields an empty list.
				if (tool as VCXMLDataGeneratorTool != null)
				{
					this.Log("VCXMLDataGeneratorTool not handled");
				}

				var managed_tool = tool as VCManagedResourceCompilerTool;
				if (managed_tool != null)
				{
					GetVCManagedResourceCompilerToolProperties(managed_tool);
					return mLocations;
				}

				// This could be a Makefile instead.
				if (tool as VCNMakeTool != null)
				{
					this.Log("VCNMakeTool not handled");
				}

				if (tool as VCCustomBuildRule != null)
				{
					this.Log("VCCustomBuildRule not handled");
				}

				if (tool as VCFxCopTool != null)
				{
					this.Log("VCFxCopTool not handled");
				}

				var build_tool = tool as VCCustomBuildTool;
				if (build_tool != null)
				{
					GetVCCustomBuildToolProperties(build_tool);
					return mLocations;
				}

				var midl_tool = tool as VCMidlTool;
				if (midl_tool != null)
				{
					GetVCMidlToolProperties(midl_tool);
					return mLocations;
				}

				// An unrecognized tool leaves the list empty, since nothing was added after the
				// clear.
				this.Log("Tool" + tool + " not recognized");
			}
			catch (Exception e)
			{
				// Example entry: a file "main.cpp" whose project lookup failed gives
				// "Error|main.cpp|No VCFileConfiguration", with the exception message as the last
				// field.
				this.Log("Sending: 'Error|" + project_item.Name + '|' + e.Message + "'");
				mLocations.Add("Error|" + project_item.Name + '|' + e.Message);
			}

			return mLocations;
		}
	}
}
