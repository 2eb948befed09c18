using System;
using System.Collections.Generic;
using LitJson;
using amazon.lib;
using vim;
using System.Reflection;
using ralveto.db;
using ralveto.scene;
using SQLite;

namespace ralveto
{
    [Serializable]
    public class ProjectParams
    {
        /// <summary>
        /// Class version is used as a version of a document system,
        /// i.e. g/d.doc are replaced with Document and Documents tables.
        /// </summary>
        [Hidden]
        public static readonly string ClassVersion = "v5.00";
        
        /// <summary>
        /// Version of VIM4 project storage
        /// </summary>
        [Hidden]
        public static readonly string Version4 = "v4.00";

        /// <summary>
        /// New projects start at ClassVersion "v5.00"; Version4 "v4.00" marks the older storage.
        /// </summary>
        public string version = ClassVersion;
        public string revision = "0";
        public string revisionBeforeDetaching = string.Empty;
        public string bucketName = string.Empty;

        /// <summary>
        /// Bucket name that was initially attached to a project
        /// upon uploading to cloud.
        /// </summary>
        public string bucketNameBeforeDetaching = string.Empty;

        public string uuid; // For compatibility with older versions

        /// <summary>
        /// Filepath of a file exported from Revit.
        /// </summary>
        [Obsolete]
        public string revitFilePath;

        /// <summary>
        /// Project title  i.e. file name.
        /// </summary>
        public string title;

        [Serializable]
        public class CloudStorage
        {
            public string api;
            public string localDir;
        }

        public CloudStorage cloudStorage;

        /// <summary>
        /// Data needed to decide who is available to work with current project
        /// </summary>
        public SPermissions Permissions;
        public int license_id;
        public UserInfo.UserRole license_role;

        public List<string> markerTags = null;

        public string GetLocalStoragePath()
        {
            return cloudStorage == null ? null : cloudStorage.localDir;
        }

        public ProjectExternalLinks ExternalLinks = null;

        public bool RegularIssuesCreationDisabled = false;

        public string ownerFullName = null;

        public bool clashAutomation = false;

        // allows a user to run SWB export(BCF/CSV) from the Clash Results page if export was not started during the comparison time
        public bool allowClashBCFExport = false;

        /// <summary>
        /// Marked Hidden so the JSON mapper skips it; a project counts as empty when it has no
        /// bucket name.
        /// </summary>
        [Hidden]
        public bool Empty
        {
            get
            {
                return string.IsNullOrEmpty(bucketName);
            }
        }

        /// <summary>
        /// Deep copy by a JSON round trip: members marked Hidden, such as Empty, are not copied,
        /// and only what LitJson can map survives.
        /// </summary>
        public ProjectParams Clone()
        {
            var str = JsonMapper.ToJson( this );
            var result = JsonMapper.ToObject<ProjectParams>( str );
            return result;
        }

        /// <summary>
        /// Maps the file extension to a source code: rvt 1, skp 2, fbx 3, nwc/nwd/nwf 4, dwg 5, ifc
        /// 6, pla 7, and 0 when empty or unknown.
        /// </summary>
        [Obsolete]
        public int MadeBy()
        {
            if( string.IsNullOrEmpty( revitFilePath ) )
                return 0;
            if( revitFilePath.EndsWith( ".rvt", StringComparison.OrdinalIgnoreCase ) )
                return 1;
            if( revitFilePath.EndsWith( ".skp", StringComparison.OrdinalIgnoreCase ) )
                return 2;
            if( revitFilePath.EndsWith( ".fbx", StringComparison.OrdinalIgnoreCase ) )
                return 3;

            string[] extensions = new[] { ".nwc", ".nwd", ".nwf" };
            foreach( var ext in extensions )
            {
                if( revitFilePath.EndsWith( ext, StringComparison.OrdinalIgnoreCase ) )
                    return 4;
            }
            if( revitFilePath.EndsWith( ".dwg", StringComparison.OrdinalIgnoreCase ) )
                return 5;
            if( revitFilePath.EndsWith( ".ifc", StringComparison.OrdinalIgnoreCase ) )
                return 6;
            if( revitFilePath.EndsWith( ".pla", StringComparison.OrdinalIgnoreCase ) )
                return 7;

            return 0;
        }

        /// <summary>
        /// Installs the Hidden-attribute skip rule only if no rule is set yet, and it applies to
        /// all JsonMapper use, not just this class.
        /// </summary>
        static ProjectParams()
        {
            if( JsonMapper.IsMemberSkiped == null )
                JsonMapper.IsMemberSkiped = info => Attribute.GetCustomAttribute( info, typeof( HiddenAttribute ) ) != null;
        }
    }
}
