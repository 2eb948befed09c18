/*
 * Records where a string dictionary sits in the output: on save it sets sceneDef.string_dict with
 * a storage offset equal to the writer's current position and writes no bytes.
 */
namespace vim.Vimexp2
{
    using System;
    using vimexp;
    using amazon.lib;
    using ralveto;
    public class vStringsDictionary : IVIMEXP_Object
    {
        private vimexp.Project.SceneStorageDesc _mSceneStorageDesc = null;
        private Saver m_saver;
        #region IVIMEXP_Object Members
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.STRING_DICTIONARY; } }

        public ushort VIMEXP_object_version { get { return 1; } }

        public vStringsDictionary(vimexp.Project.SceneStorageDesc sceneStorageDesc, Saver saver)
        {
            m_saver = saver;
            _mSceneStorageDesc = sceneStorageDesc;
        }

        /// <summary>
        /// The offset is read at call time, so it depends on what earlier objects wrote to the
        /// stream; exceptions are logged and return false.
        /// </summary>
        public bool Save(System.IO.BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                sceneDef.string_dict = new StringDict()
                {
                    storage = new StorageDef()
                    {
                        offset = writer.BaseStream.Position
                    }
                };
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Save", ex);
                return false;
            }
            return true;
        }
        #endregion
    }
}
