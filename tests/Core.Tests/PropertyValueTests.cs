/*
 * Builds a small property database by hand with sqlite-net: one entity carrying a display-string
 * attribute and an Int64 attribute, both stored in EntityAttribValue. It then checks that
 * Props5.DBConnection reads both values back through an EntityID. The string is a ValueString row
 * referenced by its id, while the Int64 value 3000 is stored directly in value_id.
 */
using System;
using System.IO;
using ralveto;
using ralveto.db;
using SQLite;
using Xunit;

namespace Core.Tests
{
    // An entity's property read from a model's property database whose values are still in the shared
    // EntityAttribValue table (table number 0), with the entity index the exporter gives that table.
    public class PropertyValueTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "props_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // An IOException while deleting is ignored, so cleanup never fails the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void ValuesInTheSharedTableAreRead()
        {
            Directory.CreateDirectory(dir);
            var sqlc = new SQLiteConnection(Path.Combine(dir, "props.vim5db"), storeDateTimeAsTicks: true);
            sqlc.CreateTable<Hierarhy>();
            sqlc.CreateTable<EntityObject>();
            sqlc.CreateTable<Attrib>();
            sqlc.CreateTable<EntityAttribValue>();
            sqlc.CreateTable<ValueString>();
            sqlc.Insert(new Hierarhy { id = 1, parent = 0, right = 1 });
            var name = new Attrib { category_name = "Item", category_display_name = "Item", name = "Name", display_name = "Name", value_type = (int)AttribBase.ValueType.DisplayString };
            var height = new Attrib { category_name = "Dim", category_display_name = "Dimensions", name = "H", display_name = "Height", value_type = (int)AttribBase.ValueType.Int64 };
            // The ids of name, height and v are read after Insert, so these inserts must assign
            // them.
            sqlc.Insert(name);
            sqlc.Insert(height);
            var v = new ValueString { value = "Wall A" };
            sqlc.Insert(v);
            sqlc.Insert(new EntityAttribValue { entity_id = 1, attrib_id = name.id, value_id = v.id });
            // For the Int64 attribute, value_id holds the value 3000 itself rather than a row id.
            sqlc.Insert(new EntityAttribValue { entity_id = 1, attrib_id = height.id, value_id = 3000 });
            sqlc.Execute("CREATE INDEX EAViEntityId on EntityAttribValue (entity_id)");

            Assert.True(Project.Props5.DBConnection.New(sqlc, out var dbc).IsOk);
            using (dbc)
            {
                // EntityID pairs the connection's EntitiesFactoryId with entity 1, the id used in
                // the rows above.
                var entity = new Project.Props5.EntityID(dbc.EntitiesFactoryId, 1);
                Assert.Equal("Wall A", dbc.GetValue(entity, name)?.String);
                Assert.Equal(3000, dbc.GetValue(entity, height)?.Long);
            }
        }
    }
}
