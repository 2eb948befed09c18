/*
 * Adds the glue around the serialized operation: a Result wrapper that stores a library result
 * code as a plain int and maps it back, a byte-array entry point over Serialize, the operation and
 * source enumerations, and two sync flags. The ResultInfo constructor and ResInfo are inverse
 * mappings, so a result survives a round trip through the wire format whenever its code is a
 * defined enum member.
 */
using amazon.lib;
using System;
using System.Linq;
using ralveto;

namespace vim
{
    public partial class SMarkerOperation
    {
        /// <summary>
        /// Класс для хранения результата выполнения операции модификации Б.З.
        /// </summary>
        public partial class Result
        {
            /// <summary>
            /// Создание класса из результата
            /// </summary>
            /// <param name="resInfo">Информация о результате</param>
            public Result(ResultInfo resInfo)
            {
                // The enum is kept as its integer value so it can travel as a varint; ResInfo
                // converts it back.
                id = (int)resInfo.res;
                info = resInfo.info;
                user_info = resInfo.user_info;
            }

            public ResultInfo ResInfo
            {
                get
                {
                    // Any id that is not declared in the enum falls back to UnexpectedError
                    // instead of being cast to an unnamed value.
                    amazon.lib.Result res = amazon.lib.Result.UnexpectedError;
                    if (Enum.IsDefined(typeof(amazon.lib.Result), id))
                        res = (amazon.lib.Result)id;
                    return new ResultInfo(res, info, null) { user_info = user_info };
                }
            }
        }

        /// <summary>
        /// Сериализация класса
        /// </summary>
        /// <param name="instance">Сериализуемый объект</param>
        /// <returns>Сериализованное представление</returns>
        public static byte[] SerializeToBytes(SMarkerOperation instance)
        {
            // Writes into a growable memory stream and returns a copy trimmed to the written
            // length.
            using (var ms = new System.IO.MemoryStream())
            {
                SMarkerOperation.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        public enum Code
        {
            Add = 0,
            Get = 1,
            Change = 2,
            Delete = 3,
            AddComments = 4,
            Readed = 5,
            ReadedComments = 6,
            GetChanges = 7,
            GetComments = 8,
            AddTags = 9,
            EditTags = 10,
            DelTags = 11,
            FileUpload = 12
        }

        public enum Src
        {
            RegularOffline = 0,
            Regular = 1,
            Remote = 2,
            Import = 3,
            ClashImport = 4,
            Convert = 5,
            Convert425 = 6,
            RClashImport = 7,
            ConvertLocal = 8
        }

        /// <summary>
        /// clash_sync and rclash_sync are carried as protobuf fields 17 and 18 by Serialize and
        /// ReadField.
        /// </summary>
        public bool clash_sync
        {
            get;
            set;
        }
        
        public bool rclash_sync
        {
            get;
            set;
        }

        /// <summary>
        /// Only Regular, ClashImport and RClashImport count as online; every other source,
        /// including RegularOffline and the import and convert sources, returns false.
        /// </summary>
        public static bool IsOnline(Src src)
        {
            return (src == Src.Regular || src == Src.ClashImport || src == Src.RClashImport);
        }
    }
}
