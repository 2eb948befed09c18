/*
 * Declares the contracts a Project exposes for its stored content and documents, plus
 * ProjectReference, which identifies a project by a cloud bucket name, a local .vimproj file path,
 * or both. IContent addresses each content file either by ContentSubtype or by an integer index,
 * with local, full local, stream and cloud variants that take an optional branch folder. IDocument
 * pairs an IContent body with metadata, descriptions and revision selection. ProjectReference
 * compares case-insensitively. Equals needs every field that either side has set to match, while
 * EqualsCloudOrLocal compares buckets first and falls back to paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using vim;
using amazon.lib;
using amazon;
using LitJson;
using SQLite;
using ralveto;
using ralveto.db;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        public delegate List<string> PathGeneratorFunc( SViewPoint5Import vp );

        /// <summary>
        /// Each accessor comes in a subtype form and an index form, and both forms return the same
        /// kinds of value (path, existence flag, stream, cloud path or CDELink). A null
        /// branchFolder is the default for every local-path member.
        /// </summary>
        public interface IContent
        {
            Project project { get; }
            int content_id { get; }
            int revision_id { get; set; }
            bool   isPart { get; }

            int GetIndexBySubtype( ContentSubtype subtype );
            int Pathes();

            // Get content pathes
            //
            string LocalPath( ContentSubtype subtype, string branchFolder = null );
            string FullLocalPath( ContentSubtype subtype, string branchFolder = null );
            bool IsLocalExist( ContentSubtype subtype, string branchFolder = null );
            Stream GetStream( ContentSubtype subtype, string branchFolder = null );
            string CloudPath( ContentSubtype subtype );

            // Get pathes by index
            //
            string LocalPathByIndex( int indx, string branchFolder = null );
            string FullLocalPathByIndex( int indx, string branchFolder = null );
            bool IsLocalExistByIndex( int indx, string branchFolder = null );
            Stream GetStreamByIndex( int indx, string branchFolder = null );
            string CloudPathByIndex( int indx );

            // Work with location item
            //
            ItemLocation GetLocation( int indx );
            bool IsEmpty( int indx ); // Location is empty
            bool UpdateLocation( int indx, ItemLocation location );
            bool IsLocalEquals( byte[] otherLocation );

            // CDELinks support
            //
            bool IsCDELink( ContentSubtype subtype );
            bool IsCDELinkByIndex( int indx );
            CDELink GetCDELink( ContentSubtype subtype );
            CDELink GetCDELinkByIndex( int indx );

            void Delete( string branchFolder = null );

            long FilesSize { get; }
        };

        /// <summary>
        /// Revision members return ProjectRev values. Revisions has a second overload that takes a
        /// DocumentContentType argument, and SelectRevision returns an IDocument rather than
        /// changing this one.
        /// </summary>
        public interface IDocument
        {
            string UUID { get; }
            List<string> path { get; }
            IContent Body { get; }
            string author { get; }
            DateTime created { get; }
            bool removed { get; set; }

            bool Remove();
            bool SaveChanges();
            bool IsChanged();

            void SetDesc( string key, string value );
            string GetDesc( string key );

            // Revisions
            ProjectRev Revision();
            List<ProjectRev> Revisions();
            List<ProjectRev> Revisions( DocumentContentType documentContentType );
            IDocument SelectRevision( ProjectRev revision );
            bool RestoreRevision( ProjectRev revision );
            bool RemoveViewerRevision();

            void UpdateAfterSynk();

            long FilesSize { get; }

        }

    }


    public class ProjectReference
    {
        public string BucketName { get; private set; }
        public string LicenseName { get; private set; } // Not used now, will be in future
        public string InitialFilePath { get; private set; }
        public string FilePath { get; set; }
        public string LocalStoragePath { get; set; }
        /// <summary>
        /// Derived from FilePath on every read, so it follows later changes to FilePath. For
        /// example, FilePath "work\Tower.vimproj" gives "Tower", and an empty FilePath gives null.
        /// </summary>
        public string FolderName { get { return GetFolderName( FilePath ); } }

        static public string GetFolderName( string filePath )
        {
            if( string.IsNullOrEmpty( filePath ) )
                return null;
            return Path.GetFileNameWithoutExtension( filePath );
        }
        /// <summary>
        /// Inverse of GetFolderName: "Tower" becomes WorkingFolder\Tower.vimproj, and GetFolderName
        /// of that result returns "Tower" again. A null or empty name gives null.
        /// </summary>
        static public string MakeFilePath( string folderName )
        {
            if( string.IsNullOrEmpty( folderName ) )
                return null;
            return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName + ".vimproj" );
        }
        /// <summary>
        /// The project directory shares the working folder and base name with its .vimproj file,
        /// but has no extension.
        /// </summary>
        static public string MakeProjectDir( string folderName )
        {
            if( string.IsNullOrEmpty( folderName ) )
                return null;
            return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName );
        }

        public override string ToString()
        {
            return "Id='" + BucketName + "' [" + FilePath + "]";
        }

        /// <summary>
        /// A reference is a cloud project exactly when BucketName is non-empty. The file-only
        /// constructor (empty string) and DetachFromCloud (null) both make it local.
        /// </summary>
        public bool IsCloudProject()
        {
            return !string.IsNullOrEmpty(BucketName);
        }

        public static bool IsLocalProject(ProjectReference reference)
        {
            return !reference.IsCloudProject();
        }

        public bool IsLocalStorage
        {
            get { return !string.IsNullOrEmpty(LocalStoragePath); }
        }

        /// <summary>
        /// Bucket names decide whenever both sides have one, even if their paths differ. For
        /// example, "AB"/"ab" gives true, and "AB"/"CD" gives false without looking at paths. Paths
        /// are compared only when at least one side lacks a bucket. If neither field is set on both
        /// sides, the result is false.
        /// </summary>
        public bool EqualsCloudOrLocal(ProjectReference other)
        {
            if (other == null)
                return false;
            if (other == this)
                return true;

            if (!string.IsNullOrEmpty(BucketName) && !string.IsNullOrEmpty(other.BucketName))
                return string.Equals(BucketName, other.BucketName, StringComparison.InvariantCultureIgnoreCase);
            else if (!string.IsNullOrEmpty(FilePath) && !string.IsNullOrEmpty(other.FilePath))
                return string.Equals(FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase);
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == this) return true;
            if (!(obj is ProjectReference other)) return false;

            // A field is compared only when at least one side has it set, and null and empty count
            // as equal. For example, buckets "B" and "" give false, while null buckets with paths
            // "x.vimproj" and "X.VIMPROJ" give true.
            bool equals = true;
            if (!string.IsNullOrEmpty(BucketName) || !string.IsNullOrEmpty(other.BucketName))
                equals = string.Equals(BucketName, other.BucketName, StringComparison.InvariantCultureIgnoreCase);
            if (!equals) return false;

            equals = true;
            if (!string.IsNullOrEmpty(FilePath) || !string.IsNullOrEmpty(other.FilePath))
                equals = string.Equals(FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase);

            return equals;
        }

        /// <summary>
        /// The hash ignores case like Equals, so references that differ only in letter case hash
        /// the same.
        /// </summary>
        public override int GetHashCode()
        {
            // An empty field contributes nothing, just like a null one, matching Equals.
            if (!string.IsNullOrEmpty(BucketName) && !string.IsNullOrEmpty(FilePath))
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(BucketName) + StringComparer.InvariantCultureIgnoreCase.GetHashCode(FilePath);

            // With a single field set, only that field is hashed, so ("B", null) and ("B", "")
            // hash alike, just as Equals treats them as equal.
            if (!string.IsNullOrEmpty(BucketName) || !string.IsNullOrEmpty(FilePath))
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(!string.IsNullOrEmpty(BucketName) ? BucketName : FilePath);

            return 0;
        }

        /// <summary>
        /// InitialFilePath can only be set in constructors, so it keeps the path given here even
        /// after the public FilePath setter changes it.
        /// </summary>
        public ProjectReference( string bucket_name, string file_path, string localStoragePath = null )
        {
            BucketName = bucket_name;
            InitialFilePath = file_path;
            FilePath = file_path;
            LocalStoragePath = localStoragePath;
        }

        /// <summary>
        /// The bucket is empty, so the reference counts as local. LocalStoragePath stays null, so
        /// IsLocalStorage is false.
        /// </summary>
        public ProjectReference( string file_path )
        {
            BucketName = string.Empty;
            InitialFilePath = file_path;
            FilePath = file_path; // Now path like a bucketID.
        }

        /// <summary>
        /// Copies every stored property, including LicenseName, which neither other constructor
        /// sets.
        /// </summary>
        public ProjectReference(ProjectReference other )
        {
            BucketName = other.BucketName;
            LicenseName = other.LicenseName;
            InitialFilePath = other.InitialFilePath;
            FilePath = other.FilePath;
            LocalStoragePath = other.LocalStoragePath;
        }

        /// <summary>
        /// Leaves FilePath intact, so both equality methods fall back to comparing paths
        /// afterwards.
        /// </summary>
        public void DetachFromCloud()
        {
            BucketName = null; 
        }

    }



    public class ProjectIntegrityException : Exception
    {
        public ProjectIntegrityException( string message ) : base( message )
        {
        }
    }
}
