// New in the build: written from its callers (Project.ExportUserPropertiesToLocalFiles / ImportUserPropertiesFromLocalFiles in Project.RevisionSlicesAndTracks.cs).
using System.Collections.Generic;
using System.Linq;
using ralveto.db;
using vim;

namespace ralveto
{
	/// <summary>
	/// Conversions between user attribute values and the records of ExportUserAttributesFile.
	/// </summary>
	public static class UserAttribDtoExtensions
	{
		/// <summary>
		/// One record per user attribute that has a value, in order of first use.
		/// </summary>
		public static IEnumerable<AttribDTO> GetAttributesDto(this Dictionary<long, ICollection<Project.Props5.AttribValue>> attribValues)
		{
			return attribValues.Values
				.SelectMany(values => values)
				.Select(av => av.Attrib as UserAttrib)
				.Where(attrib => attrib != null)
				.GroupBy(attrib => attrib.id)
				.Select(g => g.First().ToDto());
		}

		/// <summary>
		/// One record per Evvirel id with the values of its user attributes.
		/// </summary>
		public static IEnumerable<EvvirelIdValuesCollectionDTO> GetValuesCollectionDTO(this Dictionary<long, ICollection<Project.Props5.AttribValue>> attribValues)
		{
			return attribValues.Select(kv => new EvvirelIdValuesCollectionDTO
			{
				EvvirelId = kv.Key,
				Values = kv.Value
					.Where(av => av.Attrib is UserAttrib)
					.Select(av => av.Value.ToDto(((UserAttrib)av.Attrib).id))
					.ToList()
			});
		}

		public static AttribDTO ToDto(this UserAttrib attrib)
		{
			return new AttribDTO
			{
				Id = attrib.id,
				CategoryName = attrib.category_name,
				CategoryDisplayName = attrib.category_display_name,
				Name = attrib.name,
				DisplayName = attrib.display_name,
				ValueType = attrib.value_type
			};
		}

		public static UserAttrib ToUserAttrib(this AttribDTO dto)
		{
			return new UserAttrib
			{
				id = dto.Id,
				category_name = dto.CategoryName,
				category_display_name = dto.CategoryDisplayName,
				name = dto.Name,
				display_name = dto.DisplayName,
				value_type = dto.ValueType
			};
		}

		public static ValueDTO ToDto(this Project.Props5.Value value, long attribId)
		{
			return new ValueDTO
			{
				AttribId = attribId,
				Type = (int)value.Type,
				Long = value.Long,
				Double = value.Double,
				String = value.String,
				Blob = value.Blob
			};
		}

		public static Project.Props5.Value ToValue(this ValueDTO dto)
		{
			var value = new Project.Props5.Value((AttribBase.ValueType)dto.Type, dto.Long);
			value.Double = dto.Double;
			value.String = dto.String;
			value.Blob = dto.Blob;
			return value;
		}
	}
}
