/*
 * Creates a small property database on disk with sqlite-net, registers the two string SQL
 * functions that the searches call, and wraps the connection in a DBConnection. Each test then
 * compiles a search set and runs it to the end. Run drives a search in a fixed order: AppendSet,
 * then TranslateToPostfix, then ExecStep in a loop. Whenever the search asks for PruneBelow or
 * Below, Run answers with MakePruneBelow or MakeBelow on the context's synced states. It then
 * calls Reset and reads the matching ids from ctx.result. Each test instance has its own temporary
 * folder and project, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using SQLite;
using SQLitePCL;
using Xunit;
using Search = ralveto.Project.Props5.Search;
using Cond = ralveto.Project.Props5.Search.PropertyCondition;

namespace Core.Tests
{
    // A search set run on a model's property database (tables Hierarhy, Attrib, EntityAttribValue, Value),
    // the way the viewer runs it: Append, TranslateToPostfix, then ExecStep until the search ends.
    public class SearchSetTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, so repeated runs do not share database or project
        /// files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "search_" + Guid.NewGuid().ToString("N"));
        readonly Project project;
        readonly Project.Props5.DBConnection dbc;

        public SearchSetTests()
        {
            // The project is only handed to TranslateToPostfix in Run.
            project = Project.OpenOrCreate(Path.Combine(dir, "p" + Project.Extension));
            var sqlc = new SQLiteConnection(Path.Combine(dir, "props.vim5db"), storeDateTimeAsTicks: true);
            sqlc.CreateTable<Hierarhy>();
            sqlc.CreateTable<EntityObject>();
            sqlc.CreateTable<Attrib>();
            sqlc.CreateTable<EntityAttribValue>();
            sqlc.CreateTable<ValueString>();
            // Model 1 > category "Walls" 2 > walls 3 and 4; door 5 under the model.
            foreach (var h in new[] { (1, 0, 5), (2, 1, 4), (3, 2, 3), (4, 2, 4), (5, 1, 5) })
                sqlc.Insert(new Hierarhy { id = h.Item1, parent = h.Item2, right = h.Item3 });
            var name = new Attrib { category_name = "Item", category_display_name = "Item", name = "Name", display_name = "Name", value_type = (int)AttribBase.ValueType.DisplayString };
            var height = new Attrib { category_name = "Dim", category_display_name = "Dimensions", name = "H", display_name = "Height", value_type = (int)AttribBase.ValueType.Int64 };
            // Insert fills in name.id and height.id, and the value rows below use them only after
            // these two inserts.
            sqlc.Insert(name);
            sqlc.Insert(height);
            // Every entity gets a Name row that points at its own ValueString row. Height is
            // linked only when it is nonzero, so the category (entity 2) has none. For Height,
            // value_id holds the number itself: wall A links 3000.
            foreach (var e in new[] { (2, "Walls", 0L), (3, "Wall A", 3000L), (4, "Wall B", 2500L), (5, "Door", 2100L) })
            {
                var v = new ValueString { value = e.Item2 };
                sqlc.Insert(v);
                sqlc.Insert(new EntityAttribValue { entity_id = e.Item1, attrib_id = name.id, value_id = v.id });
                if (e.Item3 != 0)
                    sqlc.Insert(new EntityAttribValue { entity_id = e.Item1, attrib_id = height.id, value_id = e.Item3 });
            }
            // The string tests call SQL functions that the host's ICU extension registers on each connection.
            raw.sqlite3_create_function(sqlc.Handle, "Eq", 2, raw.SQLITE_UTF8, null,
                (ctx, _, args) => raw.sqlite3_result_int(ctx, raw.sqlite3_value_text(args[0]).utf8_to_string() == raw.sqlite3_value_text(args[1]).utf8_to_string() ? 1 : 0));
            // Contains is a plain substring test here. "Wall" therefore matches "Walls", "Wall A"
            // and "Wall B", but not "Door".
            raw.sqlite3_create_function(sqlc.Handle, "Contains", 2, raw.SQLITE_UTF8, null,
                (ctx, _, args) => raw.sqlite3_result_int(ctx, raw.sqlite3_value_text(args[0]).utf8_to_string().Contains(raw.sqlite3_value_text(args[1]).utf8_to_string()) ? 1 : 0));
            // Both functions must be registered before the connection is wrapped. The test stops
            // here if DBConnection.New does not return an ok result.
            Assert.True(Project.Props5.DBConnection.New(sqlc, out dbc).IsOk);
        }

        public void Dispose()
        {
            // The search connection is disposed first, then the project, and only then is the
            // folder deleted. A delete that fails with IOException is ignored, so cleanup cannot
            // fail a test.
            dbc.Dispose();
            project.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// The condition names both the internal and the display names (Item/Name) and carries one
        /// DisplayString value.
        /// </summary>
        static Cond Name(Cond.TestEnum test, string value)
        {
            return new Cond(0, new Cond.NameType("Item", "Item"), new Cond.NameType("Name", "Name"),
                new Cond.DataType(Cond.DataType.TypeEnum.DisplayString, new List<Project.Props5.Value> { new Project.Props5.Value(AttribBase.ValueType.DisplayString, value) }), test);
        }

        /// <summary>
        /// Each value becomes its own Int64 Value in the condition's list. With several values,
        /// equals and not_equals follow the any/all rule checked below.
        /// </summary>
        static Cond Height(Cond.TestEnum test, params long[] values)
        {
            return new Cond(0, new Cond.NameType("Dim", "Dimensions"), new Cond.NameType("H", "Height"),
                new Cond.DataType(Cond.DataType.TypeEnum.Long, values.Select(v => new Project.Props5.Value(AttribBase.ValueType.Int64, v)).ToList()), test);
        }

        static Search.Set.Token T(Search.Set.TokenEnum op) { return new Search.Set.Token(op); }
        static Search.Set.Token T(Search.Condition c) { return new Search.Set.Token(Search.Set.TokenEnum.Condition, c); }

        /// <summary>
        /// Wraps the tokens in a set with false as its first argument and resolution Any.
        /// </summary>
        int[] Run(params Search.Set.Token[] expression)
        {
            return Run(new Search.Set(false, Search.Set.ResolutionEnum.Any, expression.ToList()));
        }

        // Runs a set and gives the ids of the matching entities; the hierarchy steps are the host's part.
        int[] Run(Search.Set set)
        {
            var search = new Search();
            Assert.True(search.AppendSet(set, new Search.AppendContext()).Result.IsOk);
            // Must come after AppendSet and before the first ExecStep, which reads the postfix
            // form.
            search.TranslateToPostfix(project);
            var ctx = dbc.SearchContext;
            // The first ExecStep runs before the loop test, so resultStep is always set by the
            // search. Every later ExecStep resumes after the host has expanded the states.
            for (search.ExecStep(dbc); ctx.resultStep != Search.ResultExecStep.End; search.ExecStep(dbc))
            {
                // ctx.synced is expanded in place, and ctx.isAnyParentSelected is passed along
                // with it.
                if (ctx.resultStep == Search.ResultExecStep.PruneBelow) dbc.MakePruneBelow(ctx.synced, ctx.isAnyParentSelected);
                else dbc.MakeBelow(ctx.synced, ctx.isAnyParentSelected);
            }
            ctx.Reset(dbc);
            return Ids(ctx.result);
        }

        static int[] Ids(Project.Props5.ArrayStates states)
        {
            // Slot i stands for entity id i. Slot 0 and ids without a match stay unset.
            return Enumerable.Range(0, states.Count).Where(states.IsSet).ToArray();
        }

        [Fact]
        public void SearchSetReturnsMatchingEntities()
        {
            // Name contains "Wall" AND Height is not 2500: only wall A.
            Assert.Equal(new[] { 3 }, Run(T(Name(Cond.TestEnum.contains, "Wall")), T(Search.Set.TokenEnum.AND), T(Height(Cond.TestEnum.not_equals, 2500))));
            // Only entity 5 has the exact name "Door".
            Assert.Equal(new[] { 5 }, Run(T(Name(Cond.TestEnum.equals, "Door"))));
        }

        [Fact]
        public void OperatorsAndValueListsCombineAsWritten()
        {
            // NOT binds tighter than AND, AND tighter than OR; brackets group.
            var or = T(Search.Set.TokenEnum.OR);
            var and = T(Search.Set.TokenEnum.AND);
            // This reads as 3000 OR (Door AND 2500). Nothing has both that name and that height,
            // so only wall A (3000) is left.
            Assert.Equal(new[] { 3 }, Run(T(Height(Cond.TestEnum.equals, 3000)), or, T(Name(Cond.TestEnum.equals, "Door")), and, T(Height(Cond.TestEnum.equals, 2500))));
            // With the brackets, (3000 OR Door) gives 3 and 5, and AND 2100 keeps only 5.
            Assert.Equal(new[] { 5 }, Run(T(Search.Set.TokenEnum.LeftBracket), T(Height(Cond.TestEnum.equals, 3000)), or, T(Name(Cond.TestEnum.equals, "Door")),
                T(Search.Set.TokenEnum.RightBracket), and, T(Height(Cond.TestEnum.equals, 2100))));
            // NOT also takes in the category, which has no height at all.
            Assert.Equal(new[] { 2, 4 }, Run(T(Name(Cond.TestEnum.contains, "Wall")), and, T(Search.Set.TokenEnum.NOT), T(Height(Cond.TestEnum.equals, 3000))));
            // Several values: equals matches any of them, not_equals must differ from all of them.
            Assert.Equal(new[] { 3, 5 }, Run(T(Height(Cond.TestEnum.equals, 3000, 2100))));
            // Entities 3 and 5 drop out. Wall B (2500) stays, but the category does not, because
            // it has no height to compare.
            Assert.Equal(new[] { 4 }, Run(T(Height(Cond.TestEnum.not_equals, 3000, 2100))));
            // Ordering tests and presence tests.
            Assert.Equal(new[] { 3, 4 }, Run(T(Height(Cond.TestEnum.greater_equal, 2500))));
            // The presence test matches every entity with a Height link: all of them except the
            // category.
            Assert.Equal(new[] { 3, 4, 5 }, Run(T(Height(Cond.TestEnum.prop))));
            Assert.Empty(Run(T(Name(Cond.TestEnum.equals, "Window"))));
        }

        [Fact]
        public void AttributeIsFoundWithoutItsCategoryInternalName()
        {
            // The query attribute leaves category_name empty and gives only the display category
            // name. With this flag, the stored "Item" attribute is still found.
            var found = Search.getAttribs(dbc, new Attrib { category_display_name = "Item", name = "Name", display_name = "Name" }, (int)AttribBase.FlagsEnum.IgnoreCategoryInternalName);
            Assert.Equal("Item", Assert.Single(found).category_name);
        }

        [Fact]
        public void HierarchyStepsFollowTheNestedSetTree()
        {
            // "Prune below" keeps only the topmost matches: the category, not its walls.
            Assert.Equal(new[] { 2, 3, 4 }, Run(T(Name(Cond.TestEnum.contains, "Wall"))));
            // Setting the first argument to true makes the search ask for PruneBelow, so only the
            // category (2) stays.
            Assert.Equal(new[] { 2 }, Run(new Search.Set(true, Search.Set.ResolutionEnum.Any, new List<Search.Set.Token> { T(Name(Cond.TestEnum.contains, "Wall")) })));
            // "Below" adds every descendant of a node (ids id+1 .. right).
            var states = new Project.Props5.ArrayStates(6);
            states.Set(2, true);
            // Node 2 has right 4, so MakeBelow adds 3 and 4.
            dbc.MakeBelow(states, false);
            Assert.Equal(new[] { 2, 3, 4 }, Ids(states));
            states.Set(5, true);
            // Node 5 has right 5 and no children. MakePruneBelow clears 3 and 4 because their
            // parent 2 is set, which leaves 2 and 5.
            dbc.MakePruneBelow(states, false);
            Assert.Equal(new[] { 2, 5 }, Ids(states));
        }
    }
}
