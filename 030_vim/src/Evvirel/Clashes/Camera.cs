using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using vim;

namespace Evvirel.Clashes
{
	public struct SCameraD
	{
		public Vector3d Pos;
        public Vector3 Forward;
        public Vector3 Up;



        public static SCameraD Deserialize(Stream stream)
        {
            var instance = new SCameraD();
            SCameraD.Deserialize(stream, ref instance);
            return instance;
        }
        
#region Protocol Buffers
        public static SCameraD DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SCameraD();
            
            SCameraD.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }
        
        public static SCameraD DeserializeLength(Stream stream, int length)
        {
            var instance = new SCameraD();
            
            SCameraD.DeserializeLength(stream, length, ref instance);
            return instance;
        }
		
        public static SCameraD Deserialize(byte[] buffer)
        {
            var instance = new SCameraD();
            
            using (var ms = new MemoryStream(buffer))
                SCameraD.Deserialize(ms, ref instance);
            return instance;
        }
        
        public static SCameraD Deserialize(byte[] buffer, ref SCameraD instance)
        {
            using (var ms = new MemoryStream(buffer))
                SCameraD.Deserialize(ms, ref instance);
            return instance;
        }
        
		public static SCameraD Deserialize(Stream stream, ref SCameraD instance)
		{		
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{

					case 10:
				{
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Pos);
					break;
				}
    				case 18:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
					break;
				}
    				case 26:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
					break;
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
				}	
			}
		
			
			return instance;
		}
        
		public static SCameraD DeserializeLengthDelimited(Stream stream, ref SCameraD instance)
		{
			long pos = ProtocolParser.ReadUInt32(stream);
				pos += stream.Position;
            while (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {

					case 10:
				{
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Pos);
					break;
				}
    				case 18:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
					break;
				}
    				case 26:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
					break;
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }
		
			if (stream.Position != pos)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static SCameraD DeserializeLength(Stream stream, int length, ref SCameraD instance)
		{
			long pos = stream.Position + length;
			
            while (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {

					case 10:
				{
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Pos);
					break;
				}
    				case 18:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
					break;
				}
    				case 26:
				{
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
					break;
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }
		
			if (stream.Position != pos)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
        

#endregion        
        public static void Serialize(Stream stream, SCameraD instance)
        {
			
			//Key
			    
			stream.WriteByte(10);

			//Optional: false
			//Substream
			using (var ms = new MemoryStream())
			{
					Vector3d.Serialize(ms, instance.Pos);
				
				//Length
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
#if !NO_GET_BUFFER
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
#else
				stream.Write(ms.ToArray(), 0, (int)msLength);
#endif
				
			}


			//Key
			    
			stream.WriteByte(18);

			//Optional: false
			//Substream
			using (var ms = new MemoryStream())
			{
					Vector3Serializer.Serialize(ms, instance.Forward);
				
				//Length
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
#if !NO_GET_BUFFER
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
#else
				stream.Write(ms.ToArray(), 0, (int)msLength);
#endif
				
			}


			//Key
			    
			stream.WriteByte(26);

			//Optional: false
			//Substream
			using (var ms = new MemoryStream())
			{
					Vector3Serializer.Serialize(ms, instance.Up);
				
				//Length
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
#if !NO_GET_BUFFER
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
#else
				stream.Write(ms.ToArray(), 0, (int)msLength);
#endif
				
			}


        }
        
        public static byte[] SerializeToBytes(SCameraD instance)
        {
            using (var ms = new MemoryStream())
            {
                SCameraD.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
	
	public class SCamera
	{
		public float Fov { get; set; }
		public SCameraD Abs;
		public SCameraD Bind;


        public static SCamera Deserialize(Stream stream)
        {
            var instance = new SCamera();
            SCamera.Deserialize(stream, instance);
            return instance;
        }
        
#region Protocol Buffers
        public static SCamera DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SCamera();
            
            SCamera.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SCamera DeserializeLength(Stream stream, int length)
        {
            var instance = new SCamera();
            
            SCamera.DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static SCamera Deserialize(byte[] buffer)
        {
            var instance = new SCamera();
            
            using (var ms = new MemoryStream(buffer))
                SCamera.Deserialize(ms, instance);
            return instance;
        }
        
        public static SCamera Deserialize(byte[] buffer, SCamera instance)
        {
            using (var ms = new MemoryStream(buffer))
                SCamera.Deserialize(ms, instance);
            return instance;
        }
        
		public static SCamera Deserialize(Stream stream, SCamera instance)
		{		
			var binaryReader = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{

					case 10:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Abs);
					break;
				}
    				case 18:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Bind);
					break;
				}
    				
				case 29:
				{
				    instance.Fov = binaryReader.ReadSingle();
				    break;				
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
				}	
			}
		
			
			return instance;
		}
        
		public static SCamera DeserializeLengthDelimited(Stream stream, SCamera instance)
		{
			var binaryReader = new BinaryReader(stream);
			long pos = ProtocolParser.ReadUInt32(stream);
				pos += stream.Position;
            while (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {

					case 10:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Abs);
					break;
				}
    				case 18:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Bind);
					break;
				}
    				
				case 29:
				{
				    instance.Fov = binaryReader.ReadSingle();
				    break;				
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }
		
			if (stream.Position != pos)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static SCamera DeserializeLength(Stream stream, int length, SCamera instance)
		{
			var binaryReader = new BinaryReader(stream);
			long pos = stream.Position + length;
			
            while (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {

					case 10:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Abs);
					break;
				}
    				case 18:
				{
					SCameraD.DeserializeLengthDelimited(stream, ref instance.Bind);
					break;
				}
    				
				case 29:
				{
				    instance.Fov = binaryReader.ReadSingle();
				    break;				
				}
                    default:
                    {
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    }
                }
            }
		
			if (stream.Position != pos)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
        

#endregion        
        public static void Serialize(Stream stream, SCamera instance)
        {
			var binaryWriter = new BinaryWriter(stream);
			//Key
			    
			stream.WriteByte(10);
			
			//Optional: false
			//Substream
			using (var ms = new MemoryStream())
			{
					SCameraD.Serialize(ms, instance.Abs);
				
				//Length
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
#if !NO_GET_BUFFER
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
#else
				stream.Write(ms.ToArray(), 0, (int)msLength);
#endif
				
			}


			//Key
			    
			stream.WriteByte(18);
			
			//Optional: false
			//Substream
			using (var ms = new MemoryStream())
			{
					SCameraD.Serialize(ms, instance.Bind);
				
				//Length
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
#if !NO_GET_BUFFER
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
#else
				stream.Write(ms.ToArray(), 0, (int)msLength);
#endif
				
			}


				//Key
				
				stream.WriteByte(29);
			binaryWriter.Write(instance.Fov);


        }
        
        public static byte[] SerializeToBytes(SCamera instance)
        {
            using (var ms = new MemoryStream())
            {
                SCamera.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
	
}
