/*
 * Describes how model coordinates map to world coordinates: a unit setting, an origin, an
 * axis-angle rotation, a per-axis scale and an optional list of named positioning transforms.
 * GetUserMatrix combines the rotation, the translation and the unit-adjusted scale into one
 * Transform_d. Going from world, the Point, Vector, Normal and Plane conversions apply that matrix
 * and then the current positioning's transform; going back, they apply both inverses in reverse
 * order. FindCurrentPositioning chooses the positioning by name, taken from positioning_name for
 * Custom and from the enum member's name otherwise. The struct is stored as a protocol-buffer
 * message with fields 1 to 11; positionings is not part of it, so Clone copies that list
 * separately.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// Because this is a struct, assignment copies the value fields but both copies share the same
    /// positionings list. Clone builds a separate list.
    /// </summary>
    public struct UnitTransform
    {
        public Units units { get { return _units; } set { _units = value; } }
        public PositioningType positioning_type { get { return _positioning_type; } set { _positioning_type = value; } }
        /// <summary>
        /// origin, rotationVector, scale, origin_d and rotationPoint are fields rather than
        /// properties because the deserializers pass them by ref, and C# allows ref only on
        /// variables.
        /// </summary>
        public Vector3 origin;
        /// <summary>
        /// In degrees. GetUserMatrix converts it to radians and treats exactly 0 as no rotation.
        /// </summary>
        public float rotationAngle { get { return _rotationAngle; } set { _rotationAngle = value; } }

        public Vector3 rotationVector;
        public Vector3 scale;
        public Units exported_units { get { return _exported_units; } set { _exported_units = value; } }
        /// <summary>
        /// Setting Origin updates both the double origin_d and the float origin. Writing either
        /// field directly leaves the other unchanged. GetUserMatrix reads origin_d through this
        /// property.
        /// </summary>
        public Vector3d Origin { 
            get{ return origin_d; } 
            set { origin_d = value; origin = value.ToVector3(); }
        }
        public Vector3d origin_d;
        public bool useRotationPoint { get { return _useRotationPoint; } set { _useRotationPoint = value; } }
        public Vector3d rotationPoint;
        public string positioning_name { get { return _positioning_name; } set { _positioning_name = value; } }


        /// <summary>
        /// Fills origin_d from the float origin when only the float one holds a position. For
        /// example, a message with field 3 set to (1,2,3) and no field 8 ends with origin_d at
        /// (1,2,3). A non-zero origin_d is never overwritten.
        /// </summary>
        public void ValidateOrigin_d()
        {
            if(origin.ToVector3d().LenghtSq() != 0.0 && origin_d.LenghtSq() == 0.0)
                origin_d= origin.ToVector3d();
        }
        public UnitTransform Clone()
        {
            // A serialize and deserialize round trip copies the value fields. positionings is not
            // serialized, so it comes back null and is rebuilt below.
            var clone = vim.UnitTransform.Deserialize(vim.UnitTransform.SerializeToBytes(this));
            if (positionings != null)
            {
                // Each entry gets a new Positioning and a new Transform_d built from the source
                // transform, so editing the clone's list leaves this instance's list unchanged.
                clone.positionings = new List<Positioning>();
                foreach (var p in positionings)
                {
                    var newp = new Positioning { Name = p.Name, Transform = new Transform_d(p.Transform) };
                    clone.positionings.Add(newp);
                }
            }
            return clone;
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Units _units;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PositioningType _positioning_type;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _rotationAngle;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Units _exported_units;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _useRotationPoint;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private String _positioning_name;
      
        /// <summary>
        /// Entries are matched by Name in FindPositioning. Order matters because the first entry is
        /// the fallback when no name matches.
        /// </summary>
        public List<Positioning> positionings; //may be null
        /// <summary>
        /// For Custom the key is positioning_name. Otherwise the key is the enum member's name:
        /// SharedCoordinates looks for a positioning named "SharedCoordinates".
        /// </summary>
        public Positioning FindCurrentPositioning()
        {
            return (positioning_type == PositioningType.Custom) ? 
                FindPositioning(positioning_name) : 
                FindPositioning(positioning_type.ToString());
        }

        /// <summary>
        /// Returns null when the list is null or empty, or when the chosen entry's Transform is
        /// null. Because FindPositioning falls back to the first entry, a missing name does not
        /// give null.
        /// </summary>
        public Transform_d FindPositioningTransform(string positioningName)  //may be null
        {
            var p = FindPositioning(positioningName);
            if (p!= null)
                return p.Transform;
            return null;
        }

        /// <summary>
        /// Returns the first entry whose name is exactly equal, with case-sensitive comparison. An
        /// unknown or null name is logged and positionings[0] is returned, so a non-null result
        /// does not prove that the name matched.
        /// </summary>
        public  vim.Positioning FindPositioning(string positioningName)
        {
            if (positionings !=null && positionings.Count >0)
            {
                var p = positionings.Find(p0 => p0.Name == positioningName);
                if (p!= null)
                    return p;
                Log.Write("positioning with name '" + positioningName + "' not found. Use first (" + positionings[0].Name + ")");
                return positionings[0];
            }
            return null;
        }

        /// <summary>
        /// Units are FEET, the rotation axis is +Z and the scale is 1 on each axis. The origin, the
        /// angle and positionings keep their zero or null defaults, and positioning_type keeps the
        /// enum's zero value.
        /// </summary>
        public static UnitTransform DefaultValue
        {
            get
            {
                return new UnitTransform
                {
                    units = Units.FEET, exported_units = Units.FEET,
                    rotationVector = new Vector3 { x = 0f, y = 0f, z = 1f },
                    scale = new Vector3 { x = 1f, y = 1f, z = 1f },
                };
            }
        }
        /// <summary>
        /// Repairs values that would make the matrix from GetUserMatrix degenerate.
        /// </summary>
        public void Validate()
        {
			// A squared length below 1e-10 (a length below 1e-5) cannot be normalised reliably, so
			// the axis falls back to +Z. Any other axis is scaled to unit length.
			if (rotationVector.x * rotationVector.x 
			    + rotationVector.y * rotationVector.y 
			    + rotationVector.z * rotationVector.z < 0.0000000001)
            {
                rotationVector = new Vector3 { x = 0f, y = 0f, z = 1f };
            }
			else
				rotationVector = rotationVector.Normalise();

			// Each scale component at or below 1e-8, negative values included, becomes 1. For
			// example, (-2, 0, 3) turns into (1, 1, 3).
			const float ZeroS = 0.000000010f;
			if (scale.x <= ZeroS)
				scale.x = 1f;
			if (scale.y <= ZeroS)
				scale.y = 1f;
			if (scale.z <= ZeroS)
				scale.z = 1f;
        }

        /// <summary>
        /// With fromWorld true the point goes through the user matrix and then the positioning
        /// transform. With fromWorld false the two inverses run in reverse order, so converting one
        /// way and then back returns the input up to rounding. Without a positioning, only the user
        /// matrix applies. ToBCF and FromBCF wrap the whole conversion on both sides.
        /// </summary>
        public Vector3 PointConvert(Vector3 p, bool fromWorld)
        {
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;

            p = p.ToBCF();
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                p = tu.TransformPoint(p);
                if (posT != null)
                    p = posT.TransformPoint(p);
            }
            else
            {
                if (posT != null)
                    p = posT.TransformPointInv(p);
                p = tu.TransformPointInv(p);
            }
            return p.FromBCF();
        }
        /// <summary>
        /// Double-precision version of the point conversion above, with the same order of steps.
        /// </summary>
        public Vector3d PointConvert(Vector3d p, bool fromWorld)
        {            
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;

            p = p.ToBCF();
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                p = tu.TransformPoint(p);
                if (posT != null)
                    p = posT.TransformPoint(p);
            }
            else
            {
                if (posT != null)
                    p = posT.TransformPointInv(p);
                p = tu.TransformPointInv(p);
            }
            return p.FromBCF();
        }


        /// <summary>
        /// Same order as PointConvert, but it uses TransformVector and its inverse so that
        /// directions are handled instead of positions.
        /// </summary>
        public Vector3 VectorConvert(Vector3 v, bool fromWorld)
        {
            v = v.ToBCF();
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                v = tu.TransformVector(v);
                if (posT != null)
                    v = posT.TransformVector(v);
            }
            else
            {
                if (posT != null)
                    v = posT.TransformVectorInv(v);
                v = tu.TransformVectorInv(v);
            }

            return v.FromBCF();
        }
        public Vector3d VectorConvert(Vector3d v, bool fromWorld)
        {
            v = v.ToBCF();
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                v = tu.TransformVector(v);
                if (posT != null)
                    v = posT.TransformVector(v);
            }
            else
            {

                if (posT != null)
                    v = posT.TransformVectorInv(v);
                v = tu.TransformVectorInv(v);
            }

            return v.FromBCF();
        }
        /// <summary>
        /// Converts like VectorConvert and then normalises before FromBCF, because the scale in the
        /// user matrix changes the vector's length.
        /// </summary>
        public Vector3d NormalConvert(Vector3d v, bool fromWorld)
        {
            v = v.ToBCF();
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                v = tu.TransformVector(v);
                if (posT != null)
                    v = posT.TransformVector(v);
            }
            else
            {
                if (posT != null)
                    v = posT.TransformVectorInv(v);
                v = tu.TransformVectorInv(v);
            }
            return v.Normalise().FromBCF();
        }
        public Vector3 NormalConvert(Vector3 v, bool fromWorld)
        {
            v = v.ToBCF();
            var pos = FindCurrentPositioning();
            var posT = (pos == null) ? null : pos.Transform;
            var tu = GetUserMatrix();
            if (fromWorld)
            {
                v = tu.TransformVector(v);
                if (posT != null)
                    v = posT.TransformVector(v);
            }
            else
            {
                if (posT != null)
                    v = posT.TransformVectorInv(v);
                v = tu.TransformVectorInv(v);
            }
            return v.Normalise().FromBCF();
        }
        /// <summary>
        /// Rebuilds the plane by converting its normal and one point on it. For a unit n, the point
        /// -n times dist satisfies n·x + dist = 0: normal (0,0,1) with dist -5 gives the point
        /// (0,0,5). After conversion, the new dist is minus the dot product of the new normal and
        /// the new point. The normal is normalised first, but dist is used as given.
        /// </summary>
        public vim.SPlane5 PlaneConvert(vim.SPlane5 p, bool fromWorld)
        {
            var n = p.normal.Normalise();
            // dist is cast to float to match the float Vector3 overloads.
            var point_on_plane = -n * (float)p.dist;
            n = NormalConvert(n, fromWorld);
            point_on_plane = PointConvert(point_on_plane, fromWorld);
            var d = -n.Dot(point_on_plane);
            return new vim.SPlane5(n, d);
        }
        /// <summary>
        /// Double-precision version of the same plane rebuild.
        /// </summary>
        public vim.Plane3d PlaneConvert(vim.Plane3d p, bool fromWorld)
        {
            var n = p.normal.Normalise();
            var point_on_plane = -n * p.dist;
            n = NormalConvert(n, fromWorld);
            point_on_plane = PointConvert(point_on_plane, fromWorld);
            var d = -n.Dot(point_on_plane);
            return new vim.Plane3d { normal = n, dist = d };
        }
        /// <summary>
        /// Uses the same name rule as FindCurrentPositioning. The result is a new Transform_d built
        /// from the found transform, so callers can modify it freely. Returns null when
        /// positionings is null or empty.
        /// </summary>
        public Transform_d GetCadMatrix()
        {
            // Uses the same name rule as FindCurrentPositioning; it is computed here so that it
            // can be logged.
            string ps = (positioning_type == PositioningType.Custom) ?  positioning_name : positioning_type.ToString ();            
            Log.Write("cad.UpdateCadMatrix: positioning=" + ps);
            using (new Log.ScopedIndent())
            {
                if (positionings != null && positionings.Count > 0)
                {
                    Transform_d PositioningT = FindPositioningTransform(ps);
                    Transform_d m = new Transform_d(PositioningT);
                    Log.Write("transform:");
                    Log.Write(String.Format("{0}", m));
                    return m;
                }
                else
                    Log.Write("unitTransform.positionings == null");
                return null;
            }
        }

        /// <summary>
        /// Convenience overload that discards the unit factor.
        /// </summary>
        public Transform_d GetUserMatrix()
        {
            double s;
            return GetUserMatrix(out s);
        }

        /// <summary>
        /// Builds the rotation, then the translation by Origin, then the unit-adjusted scale.
        /// unitScale is set to the to-feet factor of units, not to the relative factor that is
        /// applied to the scale. With silence true, logging is turned off for the call.
        /// </summary>
        public Transform_d GetUserMatrix(out double unitScale, bool silence = false)
        {
            // A using over a null expression is legal in C# and disposes nothing, so logging stays
            // on when silence is false.
            using (silence ? Log.DisableInScope() : null)
            {
                unitScale = 1;
                Log.Write("cad.UpdateUserMatrix:");
                Log.Write(String.Format("  pos   = {0}", Origin));
                Log.Write(String.Format("  scale = {0}", scale));
                Log.Write(String.Format("  rot: vec={0}, angle={1}°", rotationVector, rotationAngle));
                Transform_d r;
                // Degrees become radians, so 90 becomes π/2. An angle of exactly 0 skips
                // FromAxisAngle and uses the identity, so the axis is then ignored.
                if (rotationAngle != 0f)
                    r = Transform_d.FromAxisAngle(rotationVector.x, rotationVector.y, rotationVector.z, Math.PI * rotationAngle / 180.0);
                else
                    r = Transform_d.CreateIdentity();

                // Origin reads origin_d. A transform loaded with only the float origin needs
                // ValidateOrigin_d first, or the translation here is zero.
                Transform_d t = Transform_d.CreateTranslation(Origin.x, Origin.y, Origin.z);

                var sm = t.ToMatrix4();
                var rm = r.ToMatrix4();

                // The rotation is applied first and the origin offset second: in Matrix4's
                // row-vector order the translation is on the right.
                rm = rm * sm;

                r = new Transform_d(rm);

                // s is a copy, so the unit adjustment never changes the stored scale.
                Vector3 s = scale;
                // When units equals exported_units, the scale vector is used unchanged.
                unitScale = ralveto.Utils.GetToFeetUnitsScale(units);
                if (units != exported_units)
                {
                    var esf = ralveto.Utils.GetToFeetUnitsScale(exported_units);
                    Log.Write(String.Format("  unitScale: current={0}, export={1}", unitScale, esf));
                    // relatif_scale converts from the current units to the export units by way of
                    // feet. For example, if the to-feet factors were 0.5 for units and 0.25 for
                    // exported_units, it would be 2, and a scale of (1,1,1) would become (2,2,2).
                    double relatif_scale = unitScale / esf;
                    if (relatif_scale != 1.0)
                    {
                        s.x *= (float)relatif_scale;
                        s.y *= (float)relatif_scale;
                        s.z *= (float)relatif_scale;
                    }
                }
                else
                    Log.Write("  unitScale ignored: currentUnits = exportUnits");

                // The adjusted scale is folded into the combined rotation and translation through
                // MultTransform.
                r.MultTransform(s);

                return r;
            }
        }

        /// <summary>
        /// Reads to the end of the stream. Fields absent from the stream keep their struct
        /// defaults, apart from the three that the ref overload resets.
        /// </summary>
        public static vim.UnitTransform Deserialize(Stream stream)
        {
            vim.UnitTransform instance = new vim.UnitTransform();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static vim.UnitTransform DeserializeLengthDelimited(Stream stream)
        {
            vim.UnitTransform instance = new vim.UnitTransform();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static vim.UnitTransform DeserializeLength(Stream stream, int length)
        {
            vim.UnitTransform instance = new vim.UnitTransform();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static vim.UnitTransform Deserialize(byte[] buffer)
        {
            vim.UnitTransform instance = new vim.UnitTransform();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static vim.UnitTransform Deserialize(byte[] buffer, ref vim.UnitTransform instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// units and exported_units start at FEET and positioning_type at SharedCoordinates. This
        /// matches Serialize, which leaves out the unit fields when they are FEET. Every other
        /// field keeps its value in instance when the stream does not carry it.
        /// </summary>
        public static vim.UnitTransform Deserialize(Stream stream, ref vim.UnitTransform instance)
        {
            // Used only for the fixed32 float in field 4. It is not disposed, so it does not close
            // the caller's stream.
            BinaryReader br = new BinaryReader(stream);
            instance.units = Units.FEET;
            instance.positioning_type = PositioningType.SharedCoordinates;
            instance.exported_units = Units.FEET;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    // Each key byte is the field number times 8 plus the wire type. 8, 16, 56 and
                    // 72 are varints for fields 1, 2, 7 and 9; 26, 42, 50, 66, 82 and 90 are the
                    // length-delimited fields 3, 5, 6, 8, 10 and 11.
                    case 8:
                        instance.units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.positioning_type = (vim.PositioningType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // Nested messages are parsed straight into the struct's own field through
                        // ref.
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    // Key 37 is field 4 with wire type 5: four little-endian bytes, which
                    // BinaryReader.ReadSingle reads as a float.
                    case 37:
                        instance.rotationAngle = br.ReadSingle();
                        continue;
                    case 42:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                        continue;
                    case 50:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 56:
                        instance.exported_units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        // Field 8 carries the double-precision origin. Only origin_d is set here,
                        // so it matches origin only if the writer stored both.
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
                        continue;
                    case 72:
                        instance.useRotationPoint = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
                        continue;
                    case 90:
                        instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Unknown keys are decoded and skipped. Field number 0 cannot occur in a
                        // valid message.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);

                    var field = key.Field;
                    if (field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same fields and defaults as the unbounded reader, but it first reads a varint byte count
        /// and stops at that absolute position.
        /// </summary>
        public static vim.UnitTransform DeserializeLengthDelimited(Stream stream, ref vim.UnitTransform instance)
        {            
            BinaryReader br = new BinaryReader(stream);
            instance.units = Units.FEET;
            instance.positioning_type = PositioningType.SharedCoordinates;
            instance.exported_units = Units.FEET;

            // For example, a prefix of 30 read so that Position becomes 101 sets limit to 131.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.positioning_type = (vim.PositioningType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    case 37:
                        instance.rotationAngle = br.ReadSingle();
                        continue;
                    case 42:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                        continue;
                    case 50:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 56:
                        instance.exported_units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
                        continue;
                    case 72:
                        instance.useRotationPoint = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
                        continue;
                    case 90:
                        instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);                       
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);

                    var field = key.Field;
                    if (field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
            // A field that ran past the end given by the prefix is reported here.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Bounded by the caller's length instead of a prefix, with the same Position checks; the
        /// stream must report Position.
        /// </summary>
        public static vim.UnitTransform DeserializeLength(Stream stream, int length, ref vim.UnitTransform instance)
        {
            BinaryReader br = new BinaryReader(stream);
            instance.units = Units.FEET;
            instance.positioning_type = PositioningType.SharedCoordinates;
            instance.exported_units = Units.FEET;

            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.positioning_type = (vim.PositioningType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    case 37:
                        instance.rotationAngle = br.ReadSingle();
                        continue;
                    case 42:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                        continue;
                    case 50:
                        vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                    case 56:
                        instance.exported_units = (vim.Units)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
                        continue;
                    case 72:
                        instance.useRotationPoint = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
                        continue;
                    case 90:
                        instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);

                    var field = key.Field;
                    if (field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Writes the fields in number order. units (1) and exported_units (7) are skipped when
        /// they are FEET, relying on the readers' FEET default, and positioning_name (11) is
        /// skipped when it is null. Every other field is always written, including zero vectors.
        /// positionings is never written.
        /// </summary>
        public static void Serialize(Stream stream, vim.UnitTransform instance)
        {
            // Used only to write the fixed32 float of field 4. It is not disposed, so the stream
            // stays open.
            BinaryWriter bw = new BinaryWriter(stream);            
            if (!(instance.units == Units.FEET))
            {
                stream.WriteByte(8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            }
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.positioning_type);
            stream.WriteByte(26);
            uint position10 = 0;
            // Each nested vector is first serialized into a scratch MemoryStream, because its byte
            // length must be written as a varint before its contents. GetBuffer avoids a copy, and
            // ms.Length limits the write to the valid bytes because the buffer can be larger.
            using (var ms = new MemoryStream())
            {
                vim.Vector3Serializer.Serialize(ms, instance.origin);
                position10 = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position10);
                stream.Write(ms.GetBuffer(), 0, (int)position10);
            }
            stream.WriteByte(37);
            bw.Write(instance.rotationAngle);

            stream.WriteByte(42);
            uint position14 = 0;
            using (var ms = new MemoryStream())
            {
                vim.Vector3Serializer.Serialize(ms, instance.rotationVector);
                position14 = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position14);
                stream.Write(ms.GetBuffer(), 0, (int)position14);
            }
            stream.WriteByte(50);
            uint position15 = 0;
            using (var ms = new MemoryStream())
            {
                vim.Vector3Serializer.Serialize(ms, instance.scale);
                position15 = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position15);
                stream.Write(ms.GetBuffer(), 0, (int)position15);
            }
            if (!(instance.exported_units == Units.FEET))
            {
                stream.WriteByte(56);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.exported_units);
            }

            stream.WriteByte(66);
            uint position17 = 0;
            using (var ms = new MemoryStream())
            {
                vim.Vector3d.Serialize(ms, instance.origin_d);
                position17 = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position17);
                stream.Write(ms.GetBuffer(), 0, (int)position17);
            }
            stream.WriteByte(72);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.useRotationPoint);

            stream.WriteByte(82);
            uint position19 = 0;
            using (var ms = new MemoryStream())
            {
                vim.Vector3d.Serialize(ms, instance.rotationPoint);
                position19 = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position19);
                stream.Write(ms.GetBuffer(), 0, (int)position19);
            }

            if (instance.positioning_name != null)
            {
                stream.WriteByte(90);
                // Written as UTF-8 bytes with a length prefix, the form that ReadString decodes on
                // load.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.positioning_name));
            }
        }

        public static byte[] SerializeToBytes(vim.UnitTransform instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.UnitTransform.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}
