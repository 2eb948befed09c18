/*
 * Answers property-tree queries about a scene built from several entity factories, each of which
 * leads to a database connection. Every query calls request_start on the caller's thread and then
 * does its work inside Task.Run. There it starts one task per connection: the main CAD connection
 * of each item, plus each instance part whose props are accessible. For catalogue queries it also
 * starts one task for the project's user properties. The tasks merge into one shared map or sorted
 * list; after Task.WaitAll the result is marked UserCancel if userCancelState.request was raised,
 * and request_end runs in a finally block. Each Request method awaits its Get method and hands the
 * result to tryCatchAnswer; the bounding-box methods instead walk the items directly after Wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using Attrib = ralveto.db.Attrib;
using Vector3 = UnityEngine.Vector3;


public sealed partial class SceneBuilder {

    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback{

        /// <summary>
        /// Resolves the connection that owns an entity by indexing entitiesFactories with its
        /// FactoryId. A factory that is itself a DBConnection is returned as is, and a CAD factory
        /// yields its cad's dbc. An empty id, a null slot or any other factory type gives null.
        /// </summary>
        private DBConnection        get_dbc  (EntityID entityID){ // no synchronization !
            if(!entityID.IsEmpty){
                // No range check is made here, so FactoryId must be a valid index into
                // entitiesFactories.
                var base_item = entitiesFactories[entityID.FactoryId];
                if(base_item != null) {
                    switch(base_item){
                        case DBConnection    connection: return connection;
                        case EntitiesFactoryCad cad    : return cad.cad.dbc;
                    }
                }
            }
            return null;
        }

        ///////////////////////////////// ITreeModel 
        ///// props ///////////////////

        public Task<TreeModelResultAllProps> 
                                GetAllPropsAsync  (EntityID              entityID, 
                                                   TreeModelCancelToken  token     = null,
                                                   double                timeout_sec = 0){
            // request_start runs on the calling thread before the task is queued, so the request
            // is already open when the task starts; the matching request_end is in the task's
            // finally.
            request_start(token, timeout_sec);
            return Task.Run(() => {
                // The result starts as OK with an empty list, so an entity without a connection,
                // or a thrown exception, still returns OK with no props.
                var res = new TreeModelResultAllProps{
                    Result   = TreeModelResult.OK,
                    EntityID = entityID,
                    Props    = new  List<ralveto.Project.Props5.AttribValue>()
                };
                            
                try{
                    var dbc =get_dbc  (entityID);
                    if(dbc != null){
                        res.Props    = dbc.GetAttribValues(entityID.IdInFactory);
                        // The connection has already run by this point; a cancel raised meanwhile
                        // only changes the reported status, and the props fetched are kept.
                        res.Result   = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    }
                }
                catch(Exception e){
                    // The exception is logged and swallowed, so the caller always gets res and
                    // never a faulted task.
                    Log.WriteError(nameof(GetAllPropsAsync), e);
                }
                finally{request_end();}
                return  res; 
            });
        }

        /// <summary>
        /// This is an async void wrapper for callback-style callers: it awaits the task and passes
        /// the result through tryCatchAnswer instead of returning it.
        /// </summary>
        public async void       RequestAllProps   (EntityID              entityID, 
                                                   Action<TreeModelResultAllProps> answer, 
                                                   TreeModelCancelToken  token = null,
                                                   double                timeout_sec = 0) {
            var res = await GetAllPropsAsync(entityID, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }




        ///// categories ///////////////////

        public async Task<TreeModelResultCategories> GetCategoriesAsync(TreeModelCancelToken token = null, double timeout_sec = 0){
            // The map is shared by every worker task and keyed by a 64-bit hash, so a category
            // reported by several connections appears once; the first writer wins.
            var res_map = new ConcurrentDictionary<long, Search.PropertyCondition.NameType>();



            // Reads the project's user-defined categories, which run as a task of their own beside
            // the connection tasks.
            void user_work(object state)
            {
                if((state as Project).UserProps.GetCategories(out List<Search.PropertyCondition.NameType> categories).IsOk){
                    foreach(var category in categories) {
                        // The key is built from both Internal and Value, so two categories with
                        // the same display value but different Internal flags stay separate
                        // entries.
                        var s = vim.Hash.Reset(0);
                        s.Update(category.Internal);
                        s.Update(category.Value);
                        long hash = (long)s.Get();
                        // TryAdd already refuses duplicate keys; the ContainsKey test only skips
                        // the attempt, and whichever task adds a hash first decides the stored
                        // category.
                        if(!res_map.ContainsKey(hash)) {
                            res_map.TryAdd(hash, category);
                        }
                    }
                }
            }

            // Passes the shared map to one connection, which merges its categories into it.
            void work   (object state)
            {
                (state as DBConnection).GetCategories(res_map);
            }
            request_start(token, timeout_sec);

            return await Task.Run(() => {
                var res = new TreeModelResultCategories{
                    Result     = TreeModelResult.OK,
                    Categories = new List<Search.PropertyCondition.NameType>()
                  };

                 try{
                    var tasks = new List<Task>();

                    // Task.Factory.StartNew with a state object passes the project or connection
                    // as the argument that the local function casts back.
                    tasks.Add(Task.Factory.StartNew(user_work, THIS.project));

                    // For each item there is one task for its CAD connection and one per instance
                    // part with accessible props; parts without that flag are skipped entirely.
                    foreach(var item in items) {
                        tasks.Add(Task.Factory.StartNew(work, item.cad.dbc));

                        foreach(var instanceCadPart in item.cad.instanceCadParts) {
                            if(instanceCadPart.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, instanceCadPart.dbc));
                            }
                        }
                    }


                    // This blocks the pool thread until every source has finished, so res_map is
                    // complete before it is read below.
                    Task.WaitAll(tasks.ToArray());

                    res.Result     = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    // The values come out in the map's enumeration order, so the category order is
                    // not stable between calls.
                    res.Categories  = res_map.Values;
                 }
                 catch(Exception e){
                    Log.Write(e.ToString());
                 }
                 finally{
                     request_end();
                 }
                 return  res;
            });
        }

        /// <summary>
        /// Callback form of GetCategoriesAsync; the answer is invoked through tryCatchAnswer after
        /// the await.
        /// </summary>
        public async void       RequestCategories (Action<TreeModelResultCategories> answer, 
                                                   TreeModelCancelToken token = null,
                                                   double timeout_sec = 0)
        {
            var res = await GetCategoriesAsync(token, timeout_sec);
            tryCatchAnswer(answer, res);
        }




        ///// attribs ///////////////////
        public async Task<TreeModelResultAttribs> GetAttribsAsync(Search.PropertyCondition.NameType category,
                                                                  TreeModelCancelToken token     = null,
                                                                  double timeout_sec = 0)
        {
            // Same fan-out as the category query, but the map holds attributes keyed by their own
            // Hash values, so user and database attributes with equal hashes collapse to one.
            var res_map = new ConcurrentDictionary<long, AttribBase>();


            // Fetches the user attributes of the requested category from the project; a non-OK
            // status contributes nothing.
            void user_work(object state)
            {
                if((state as Project).UserProps.GetAttribs(category, out List<UserAttrib> userAttribs).IsOk){
                    foreach(var userAttrib in userAttribs) {
                        long hash = userAttrib.Hash;
                        if(!res_map.ContainsKey(hash)) {
                            res_map.TryAdd(hash, userAttrib);
                        }
                    }
                }
            }

            // Each connection adds its attributes of the category to the shared map.
            void work   (object state)
            {
                (state as DBConnection).GetAttribs(category, res_map);
            }

            request_start(token, timeout_sec);

            return await Task.Run(() => {
                var res = new TreeModelResultAttribs {
                    Result   = TreeModelResult.OK,
                    Category = category,
                    Attribs  = new List<AttribBase>()
                };

                try{
                    var tasks = new List<Task>();

                    // The user-props task is queued first, but all tasks run concurrently, so the
                    // first-insert rule does not favour any source.
                    tasks.Add(Task.Factory.StartNew(user_work, THIS.project));

                    foreach(var item in items){
                        tasks.Add(Task.Factory.StartNew(work, item.cad.dbc));

                        foreach(var instanceCadPart in item.cad.instanceCadParts) {
                            if(instanceCadPart.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, instanceCadPart.dbc));
                            }
                        }
                    }


                    Task.WaitAll(tasks.ToArray());


                    // As in the other queries, a cancel only changes the status; the attributes
                    // collected so far are still returned.
                    res.Result     = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    res.Attribs    = res_map.Values;
                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally{
                    request_end();
                }
                return  res;
            });
        }

        /// <summary>
        /// Callback form of GetAttribsAsync.
        /// </summary>
        public async void       RequestAttribs    (Search.PropertyCondition.NameType category, 
                                                   Action<TreeModelResultAttribs> answer,
                                                   TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var res = await GetAttribsAsync(category, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }







        ///// attribs by name ///////////////////
        public async Task<TreeModelResultAttribsByNameContains> 
            GetAttribsByNameContainsAsync(string                 substring,
                                          TreeModelCancelToken   token     = null,
                                          double                 timeout_sec = 0)
        {
            // Same merging scheme as GetAttribsAsync, with a name filter in place of the category.
            var res_map = new ConcurrentDictionary<long, AttribBase>();


            void user_work(object state)
            {
                // The substring match for user attributes is delegated to UserProps; the database
                // side applies the same substring per connection.
                if((state as Project).UserProps.GetAttribsByNameContains(substring, out List<UserAttrib> userAttribs).IsOk){
                    foreach(var userAttrib in userAttribs) {
                        long hash = userAttrib.Hash;
                        if(!res_map.ContainsKey(hash)) {
                            res_map.TryAdd(hash, userAttrib);
                        }
                    }
                }
            }

            // Each connection receives the same substring and shared map.
            void work   (object state)
            {
                (state as DBConnection).GetAttribsByNameContains(substring, res_map);
            }

            request_start(token, timeout_sec);
            return await Task.Run(() => {
                var res = new TreeModelResultAttribsByNameContains{
                    Result    = TreeModelResult.OK,
                    Substring = substring,
                    Attribs   = new List<AttribBase>()
                };

                try
                {
                    var tasks = new List<Task>();

                    tasks.Add(Task.Factory.StartNew(user_work, THIS.project));

                    foreach(var item in items) {
                        tasks.Add(Task.Factory.StartNew(work, item.cad.dbc));

                        foreach(var instanceCadPart in item.cad.instanceCadParts) {
                            if(instanceCadPart.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, instanceCadPart.dbc));
                            }
                        }
                    }

                    Task.WaitAll(tasks.ToArray());


                    // With no matches in any source the result is OK with an empty collection.
                    res.Result     = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    res.Attribs    = res_map.Values;


                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally{
                    request_end();
                }
                return  res;
            });
        }


        /// <summary>
        /// Callback form of GetAttribsByNameContainsAsync.
        /// </summary>
        public async void   RequestAttribsByNameContains(string substring, 
                                                                   Action<TreeModelResultAttribsByNameContains> answer,
                                                                   TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var res = await GetAttribsByNameContainsAsync(substring, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }



        ///// attrib values ///////////////////

        public Task<TreeModelResultAttribValues>      
                                GetAttribValuesAsync  (AttribBase              attrib, 
                                                       TreeModelCancelToken    token = null,
                                                       double                  timeout_sec = 0){

            // check_map is shared by all connection tasks for this call, alongside the value list.
            var check_map = new ConcurrentDictionary<long, long>();

            // A SortedList keyed by value, so the distinct values come back ordered by the Value
            // comparer; the long is what each connection stores against a value.
            var res_map   = new SortedList<ralveto.Project.Props5.Value, long>();
            List<UserAttrib> user_attribs = null;

            // For each connection, the values of the matching user attributes, when there are any,
            // are gathered before the attribute's own database values.
            void work(object state)
            {
                var conn = state as DBConnection;

                // user_attribs is assigned before any task is started, so every task sees the same
                // list or null.
                if(user_attribs != null) {
                    conn.GetUserAttribValues(user_attribs, check_map, res_map);
                }
                conn.GetAttribValues(attrib, check_map, res_map);
            }

            request_start(token, timeout_sec);
            return  Task.Run(() => {
                var res = new TreeModelResultAttribValues{
                    Result  = TreeModelResult.OK,
                    Attrib  = attrib,
                };

                try{
                    var tasks = new List<Task>();

                    // Looks up the user attributes that correspond to the requested attribute; the
                    // lookup runs on the pool thread, after request_start.
                    user_attribs = THIS.project.UserProps.getAttribs(attrib, 0, true);
                    // An empty list is turned into null, so the workers skip the user-value call
                    // instead of passing an empty list.
                    if(user_attribs != null && user_attribs.Count == 0) user_attribs = null;

                    // Unlike the catalogue queries there is no separate user-props task; user
                    // values are read through each connection.
                    foreach(var item in items) {
                        tasks.Add(Task.Factory.StartNew(work, item.cad.dbc));

                        foreach(var instanceCadPart in item.cad.instanceCadParts) {
                            if(instanceCadPart.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, instanceCadPart.dbc));
                            }
                        }
                    }



                    Task.WaitAll(tasks.ToArray());

                    res.Result  = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    // Keys are handed over in sorted order; the counts stored as SortedList values
                    // are not passed on.
                    res.Set(res_map.Keys);
                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally{
                    request_end();
                }
                return  res;
            });

        }


        /// <summary>
        /// Callback form of GetAttribValuesAsync.
        /// </summary>
        public async void       RequestAttribValues   (
                                                       AttribBase attrib, 
                                                       Action<TreeModelResultAttribValues> answer,
                                                       TreeModelCancelToken token = null, 
                                                       double timeout_sec = 0)
        {
            var res = await GetAttribValuesAsync(attrib, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        public Task<TreeModelResultAttribValues>      
                                GetAttribValuesContainsAsync  (AttribBase                           attrib,
                                                                       string                       substring,
                                                                       Func<AttribBase.ValueType, DoubleLongUnion, string> format,
                                                                       TreeModelCancelToken         token = null,
                                                                       double                       timeout_sec = 0){

            // Same structure as GetAttribValuesAsync; the substring and the format callback are
            // passed through to every connection, which may use format to turn each raw value into
            // text before matching.
            var check_map = new ConcurrentDictionary<long, long>();

            var res_map =   new SortedList<ralveto.Project.Props5.Value, long>();
            List<UserAttrib> user_attribs = null;

            void work(object state)
            {
                var conn = state as DBConnection;

                if(user_attribs != null){
                    // The user-attribute values go through the same substring and format as the
                    // database values.
                    conn.GetUserAttribValuesContains(user_attribs, substring, format, check_map, res_map);
                }
                conn.GetAttribValuesContains(attrib, substring, format, check_map, res_map);
            }

            request_start(token, timeout_sec);
            return  Task.Run(() => {
                var res = new TreeModelResultAttribValues{
                    Result  = TreeModelResult.OK,
                    Attrib  = attrib,
                };

                try{
                    var tasks = new List<Task>();

                    // Same normalisation as above: an empty list becomes null, so no user-value
                    // call is made.
                    user_attribs = THIS.project.UserProps.getAttribs(attrib, 0, true);
                    if(user_attribs != null && user_attribs.Count == 0) user_attribs = null;

                    foreach(var item in items) {
                        tasks.Add(Task.Factory.StartNew(work, item.cad.dbc));

                        foreach(var instanceCadPart in item.cad.instanceCadParts) {
                            if(instanceCadPart.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, instanceCadPart.dbc));
                            }
                        }
                    }

                    Task.WaitAll(tasks.ToArray());


                    res.Result     = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                    // Only values that matched in some connection are returned, sorted.
                    res.Set(res_map.Keys);

                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally{
                    request_end();
                }
                return  res;
            });

        }
        

        /// <summary>
        /// Callback form of GetAttribValuesContainsAsync.
        /// </summary>
        public async void       RequestAttribValuesContains(AttribBase attrib, 
                                                            string substring, 
                                                            Func<AttribBase.ValueType, DoubleLongUnion, string> format,
                                                            Action<TreeModelResultAttribValues> answer,
                                                            TreeModelCancelToken token = null, 
                                                            double timeout_sec = 0){
            var res = await GetAttribValuesContainsAsync(attrib, substring, format, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        ///// quick attrib values ///////////////////
        public Task<TreeModelResultQuickAttribValues> 
            GetQuickAttribValuesAsync  (List<EntityID>             entities, 
                                        List<AttribBase>           attribs,
                                        bool                       cached,
                                        AttribBase.FlagsEnum       flags,
                                        TreeModelCancelToken       token      = null,
                                        double                     timeout_sec = 0,
                                        bool                       Internal    = false){


            // Built on the caller's thread before the task starts; AttribsCopy is a fresh list, so
            // later edits to the caller's list do not reach the workers.
            var res	=	new TreeModelResultQuickAttribValues{
                Result       = TreeModelResult.OK,
                AttribsCopy  = new List<AttribBase>(attribs),
                Items        = new List<TreeModelResultQuickAttribValues.Item>(entities.Count)
            }; 



            List<UserAttrib> userAttribs;  
            // The user attributes matching the requested ones and flags are resolved once and
            // shared by every connection task.
            THIS.project.UserProps.GetQuickAttribs(attribs, flags, out userAttribs);  


            // Only entities whose factory resolves get a result item, so Items can be shorter than
            // entities; items keep the input order.
            foreach(var entity in entities){
                if(TryGetFactory(entity) != null){
                    res.Items.Add(new TreeModelResultQuickAttribValues.Item{EntityID = entity});                    
                }
            }



            // One call of work handles every requested entity that belongs to a single factory.
            void work(object state)
            {
                DBConnection conn = null;

                // A null or unrecognised factory matches the default branch, and its entities keep
                // Props null.
                switch(state){
                    case EntitiesFactoryCad cad    : conn = cad.cad.dbc; break;
                    case DBConnection       dbcon  : conn = dbcon;       break; 
                    default                        : return;
                }
                // Collects this connection's entity ids. For example, entities (1,10), (2,5) and
                // (1,11) give factory 1 the ids [10, 11] and factory 2 the id [5].
                int               items_len  = res.Items.Count;
                List<int>         entity_ids = new List<int>();
                for(int i = 0; i < items_len; ++i){
                    if(res.Items[i].EntityID.FactoryId == conn.EntitiesFactoryId){
                        entity_ids.Add(res.Items[i].EntityID.IdInFactory);
                    }
                }
                // A single batched call per connection, returning a map from IdInFactory to that
                // entity's values.
                var map = conn.GetQuickAttribValues(entity_ids, res.AttribsCopy, userAttribs, cached, flags); 

                for(int i = 0; i < items_len; ++i){
                    // A cancel stops the write-back, so some items may be left without Props.
                    if(userCancelState.request)                                   break;
                    // Each task writes only the items of its own factory, so tasks never write to
                    // the same item.
                    if(res.Items[i].EntityID.FactoryId == conn.EntitiesFactoryId){
                        int entity_id = res.Items[i].EntityID.IdInFactory;
                        if(map.ContainsKey(entity_id)){
                            res.Items[i].Props  = map[entity_id];
                        }
                    }
                }
            }

            // With Internal set, request_start and request_end are both skipped, so a caller that
            // has already opened a request can reuse this method without opening a nested one.
            if(!Internal)request_start(token, timeout_sec);
            return  Task.Run(() => {

                try{

                    // Tracks factories already queued, so each distinct FactoryId among the
                    // entities gets exactly one task.
                    HashSet<int> selected_factoryIds = new HashSet<int>();

                    var tasks = new List<Task>();
                    foreach(var entity in entities){
                        if(!selected_factoryIds.Contains(entity.FactoryId)){
                            selected_factoryIds.Add(entity.FactoryId);
                            // Entities whose factory did not resolve still queue a task here,
                            // which exits through the default branch.
                            tasks.Add(Task.Factory.StartNew(work, entitiesFactories[entity.FactoryId]));
                        }
                    }


                    Task.WaitAll(tasks.ToArray());

                    res.Result  = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally
                {
                    // Mirrors the Internal check above, so start and end always come in pairs.
                    if(!Internal)request_end();
                }
                return  res;
            });

        }
        
        
        /// <summary>
        /// Convenience overload that uses cached values with no flags, as an external (not
        /// Internal) request.
        /// </summary>
        public Task<TreeModelResultQuickAttribValues> 
            GetQuickAttribValuesAsync  (List<EntityID>             entities, 
                                        List<AttribBase>           attribs,
                                        TreeModelCancelToken       token     = null,
                                        double                     timeout_sec = 0){
            return GetQuickAttribValuesAsync(entities, attribs, true, AttribBase.FlagsEnum.None, token, timeout_sec);
        }
        
        /// <summary>
        /// Callback form of the short overload.
        /// </summary>
        public async void              RequestQuickAttribValues(
                                                       List<EntityID> entities, 
                                                       List<AttribBase> attribs, 
                                                       Action<TreeModelResultQuickAttribValues> answer,
                                                       TreeModelCancelToken token = null,
                                                       double timeout_sec = 0){
            var res = await GetQuickAttribValuesAsync(entities, attribs, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }
        
        
        /// <summary>
        /// Callback form of the full overload; Internal is passed as false, so this always opens
        /// its own request.
        /// </summary>
        public async void              RequestQuickAttribValues(
                                                       List<EntityID> entities, 
                                                       List<AttribBase> attribs, 
                                                       bool cached,
                                                       AttribBase.FlagsEnum flags,
                                                       Action<TreeModelResultQuickAttribValues> answer,
                                                       TreeModelCancelToken token = null,
                                                       double timeout_sec = 0){
            var res = await GetQuickAttribValuesAsync(entities, attribs, cached, flags, token, timeout_sec, false);
            tryCatchAnswer(answer, res);
        }

        /// <summary>
        /// Starts with every value of the first entity and lets the other entities' connections
        /// work on that shared array; entries whose Value is null afterwards are left out of Props.
        /// </summary>
        public Task<TreeModelResultCommonAttribValues> 
                                    GetCommonAttribValuesAsync(List<EntityID>                   entities,
                                                               TreeModelCancelToken             token     = null,
                                                               double                           timeout_sec = 0){

            // Shared by all tasks; it stays null until the first entity's values are loaded.
            AttribValue[]    common = null;

            // A factory may be a connection or a CAD factory; the CAD case is replaced by its dbc,
            // and any other type is skipped.
            void work(object state){
                var conn = state as DBConnection;
                if(state is EntitiesFactoryCad){
                    conn = (state  as EntitiesFactoryCad).cad.dbc;
                }
                if(conn != null){
                    // Every connection receives the whole entity list, not only its own entities.
                    conn.AndCommonAttribValues(common, entities);
                }
            }

            request_start(token, timeout_sec);
            return Task.Run(() => {
                var res = new TreeModelResultCommonAttribValues{
                    Result   = TreeModelResult.OK,
                    Entities = entities
                };

                try{
                    // With no entities, an empty first entity or no connection for it, Props stays
                    // null and the result is still OK.
                    if(entities.Count > 0){
                        EntityID  entity = entities[0];
                        if(!entity.IsEmpty){
                            var dbc = get_dbc(entity);
                            if(dbc != null){
                                var values   = dbc.GetAttribValues(entity.IdInFactory);
                                if(!userCancelState.request){
                                    // Copied into an array so that the connections work on fixed
                                    // slots that line up with the first entity's values.
                                    common = values.ToArray();
                                    var ids = new HashSet<int>();
                                    var tasks = new List<Task>();
                                    // The loop starts at index 1, so the first entity's factory
                                    // gets a task only when a later entity shares it. A single
                                    // entity gives no tasks at all and returns all of its non-null
                                    // values.
                                    for(int i = 1; i < entities.Count; ++i){
                                        entity = entities[i];
                                        var factory_id = entity.FactoryId;
                                        if(!ids.Contains(factory_id)){
                                            ids.Add(factory_id);
                                            // One task per distinct factory id, as in the
                                            // quick-values query.
                                            tasks.Add(Task.Factory.StartNew(work, entitiesFactories[factory_id]));
                                        }
                                    }
                                    Task.WaitAll(tasks.ToArray());
                                    // If cancelled during the tasks, Props is left null rather
                                    // than partly filled.
                                    if(!userCancelState.request){
                                        res.Props = new List<AttribValue>();
                                        foreach(AttribValue av in common){
                                            // Only entries that still carry a Value after all
                                            // connections have run are reported as common.
                                            if(av.Value != null){
                                                res.Props.Add(av);    
                                            }
                                        }
                                    }
                                }
                            }

                        }

                    }
                    // Also reached on the early-exit paths above, where it reports OK with Props
                    // null unless a cancel was raised.
                    res.Result     = userCancelState.request? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch(Exception e){
                    Log.Write(e.ToString());
                }
                finally{
                    request_end();
                }
                return  res;
            });
        }

        public Task<TreeModelResultCommonAttribValues> 
                                    GetCommonAttribValuesForSelectedAsync(TreeModelCancelToken token = null,
                                                                          double               timeout_sec = 0){
            // The common values of the selected entities, as GetCommonAttribValuesAsync gives them.
            var selected = new List<EntityID>();
            // The selection is collected on the caller's thread, before the request starts.
            GetAllSelected(selected);
            return GetCommonAttribValuesAsync(selected, token, timeout_sec);
        }

        /// <summary>
        /// Callback form of GetCommonAttribValuesAsync.
        /// </summary>
        public async void       RequestCommonAttribValues(
            List<EntityID>                             entities, 
            Action<TreeModelResultCommonAttribValues>  answer,
            TreeModelCancelToken                       token = null,
            double                                     timeoutSec = 0)
        {
            var res = await this.GetCommonAttribValuesAsync(entities, token, timeoutSec);
            tryCatchAnswer(answer, res);
        }
        
        /// <summary>
        /// Callback form of the selection-based common-values query.
        /// </summary>
        public async void  RequestCommonAttribValuesSelected(
                
            Action<TreeModelResultCommonAttribValues> answer,
            TreeModelCancelToken token     = null,
            double timeoutSec = 0)
        {
            var res = await this.GetCommonAttribValuesForSelectedAsync(token, timeoutSec);
            tryCatchAnswer(answer, res);
        }
        ///////////////////   bounding box ///////////////////////

        public bool GetNotHiddenAABB(out Vector3 aabbMin, out Vector3 aabbMax)
        {
            // Wait runs before the items are read, and the rest of the method runs on the calling
            // thread.
            Wait();

            // The out parameters are zeroed first, so the false path returns zero vectors.
            aabbMin = new Vector3();
            aabbMax = new Vector3();

            // One finder accumulates every item's visible bounds, bounded by MAX_SCENE_RAD.
            var finder = new CenterFinder(MAX_SCENE_RAD);

            using(var stopwatch = LogStopwatch.New("GetNotHiddenAABB")) {
                foreach(var item in items) {
                    item.GetNotHiddenAABB(finder);
                }
            }
            // A null box means the finder produced nothing, for example when nothing is visible,
            // and the method returns false.
            BoundingBoxXYZ bb = finder.ProcessPartitions();
            if(bb == null) return false;
            // Converted with toUnity2 from the finder's box type into Unity vectors.
            aabbMin = bb.minPt.toUnity2();
            aabbMax = bb.maxPt.toUnity2();
            return true;
        }

        public bool GetIsSelectedAABB(out Vector3 aabbMin, out Vector3 aabbMax)
        {
            Wait();

            aabbMin = new Vector3();
            aabbMax = new Vector3();

            // Stays true until some item extends the box, and it serves as the success flag
            // returned below.
            bool first = true; 

            // Selection states are updated across the hierarchy before the items are read.
            MakeSelectedStatesInInHierarchy();

            using(var stopwatch = LogStopwatch.New("GetIsSelectedAABB")){
                int count = 0;
                foreach(var item in items) {
                     // Each item widens aabbMin and aabbMax in place and returns a count, which is
                     // summed only for the log message.
                     count += item.GetIsSelectedAABB(ref first, ref aabbMin, ref aabbMax);
                }
                if(count == 0) Log.Write("no items");
            }

            // True only if at least one item cleared first; otherwise the outputs stay zero.
            return !first;
        }


    }


}
