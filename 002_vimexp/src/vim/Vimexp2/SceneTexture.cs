/*
 * Registers a texture description in the SceneDef and streams the image file's bytes into the
 * writer, preceded by their length. The storage offset marks where in the stream that length
 * prefix starts, so the data can be found again from the SceneDef entry.
 */
namespace vim.Vimexp2
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using amazon.lib;
    using vimexp;

    public class SceneTexture : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.TEXTURE; } }
        public ushort VIMEXP_object_version { get { return 1; } }

        public vimexp.Guid Id { get { return data.id; } set { data.id = value; } }
        public vimexp.TextureDesc data = new vimexp.TextureDesc();
        public string path { get { return data.file_name; } set { data.file_name = value; } }

        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.textures == null)
                {
                    sceneDef.textures = new List<vimexp.TextureDesc>();
                }

                sceneDef.textures.Add(data);

                // The offset is read before anything is written, so it points at the length prefix
                // written below.
                data.storage = new StorageDef() { offset = writer.BaseStream.Position };
                FileStream fs = null;

                // A .jpg with the same name in the same folder is preferred over the given path
                // when it exists, and then also replaces file_name in data through the path
                // setter.
                var name = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + ".jpg";
                if (File.Exists(name))
                {
                    path = name;
                }

                try
                {
                    fs = File.OpenRead(path);
                    bool bContinue = true;
                    // The length goes out first as an 8-byte long, then the file is copied in 64
                    // KB chunks until Read returns zero, which flushes the writer and ends the
                    // loop.
                    var buffer = new byte[65536];

                    //store the size of the stream
                    writer.Write(fs.Length);

                    //store the rest of the stream
                    while (bContinue)
                    {
                        int bytesRead = 0;
                        ralveto.Utils.TryIO(() =>
                        {
                            bytesRead = fs.Read(buffer, 0, buffer.Length);
                        }, "readTexure", true);

                        if (bytesRead > 0)
                        {
                            writer.Write(buffer, 0, bytesRead);
                        }
                        else
                        {
                            writer.Flush();
                            bContinue = false;
                        }
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // IO errors, such as a missing or unreadable file, propagate to the caller; any
                // other exception is reported as false.
                if (ex is System.IO.IOException)
                {
                    throw;
                }
                return false;
            }
            return true;
        }
    }
}
