/*
 * Keeps named sections of values in step with a server through a ServerMessenger. Init restores
 * the stored uid and token from the Keychain for the "user" model and hooks the connect and push
 * callbacks. Commands go into a queue through Execute. Update starts one at a time, and
 * ExecuteNext sends its parameters together with every modified section. Each reply, and each
 * "gu3sync" push, is applied by SyncReply, which updates values and raises onSectionChange events.
 * After a reply is handled, currentExec is cleared so the next queued command can start. Update
 * also queues a Sync on a throttle whenever local data is modified.
 */
using UnityEngine;
using System.Collections.Generic;
using Brameren;

namespace Brameren
{
    public class Dataset : MonoBehaviour
    {
        /// <summary>
        /// CreateSection splits a name at its first delimiter into a type and an id. For example,
        /// "item_sword" gives type "item" and id "sword", and "a_b_c" gives type "a" and id "b_c".
        /// </summary>
        const char GROUPDELIM = '_';
        public ServerMessenger messenger;

        //
        // Available after connect
        //

        Dictionary<string, DataSection> sections;
        /// <summary>
        /// When uniqueId is empty, Sync sends "gu3new" if allowNew is set, and otherwise sends
        /// nothing.
        /// </summary>
        public string uniqueId = string.Empty;
        public string token = string.Empty;
        /// <summary>
        /// DataValue.Set raises this flag through section.dataset, and Save clears it when a
        /// request is built. While it is set, Update queues a Sync.
        /// </summary>
        public bool modified;
        public string model;
        public bool dev;
        public bool ready;
        public long lastChange; // secs since 1970
        /// <summary>
        /// If this is false and there is no uniqueId, Sync calls back with all nulls at once and
        /// sends nothing.
        /// </summary>
        public bool allowNew = true;
        /// <summary>
        /// When set, every request carries "readOnly": true.
        /// </summary>
        public bool readOnly;
        /// <summary>
        /// Called at the end of every SyncReply, including replies from push messages and replies
        /// that changed nothing.
        /// </summary>
        public System.Action OnSyncReady;

        /// <summary>
        /// Keychain entry names. Init appends ".local" to both when ServerMessenger.localServer is
        /// set.
        /// </summary>
        public string UID_KEY   = "uid";
        public string TOKEN_KEY = "token";

        //
        // Static
        //
        public static string userUniqueId = string.Empty;
        /// <summary>
        /// Static copies of the uid and token, kept only for the "user" model. Init, SetIdAndToken
        /// and SyncReply update them.
        /// </summary>
        public static string userToken = string.Empty;

        public static string userAssistId
        {
            get
            {
                // Needs userToken to hold at least three characters. For example, uid "abc" with
                // token "xyz123" gives "abc:xyz".
                return userUniqueId + ":" + userToken.Substring(0, 3);
            }
        }

        //
        // Instance
        //

        void Awake()
        {
            Init();
        }

        public void Init()
        {
            // The queue is created before the messenger check, so Execute has a queue even when
            // Init returns early.
            execQueue = new Queue<ExecData>(8);

            //
            // Locate required components
            //
            if (messenger == null)
            {
                messenger = GetComponent<ServerMessenger>();
            }
            if (messenger == null)
            {
                // Without a messenger, no callbacks are hooked, sections stays null and ready
                // stays false.
                return;
            }
            // Local-server runs read and write Keychain entries that are separate from the normal
            // ones.
            if(ServerMessenger.localServer)
            {
                UID_KEY   += ".local";
                TOKEN_KEY += ".local";
            }

            //
            // Hook up callbacks
            //
            messenger.onConnect += OnConnect;
            // Every connect triggers a Sync. Push messages are filtered in OnPushMessage.
            messenger.onPushMessage += OnPushMessage;

            //
            // Setup internal 'sections' store
            //
            sections = new Dictionary<string, DataSection>();

            //
            // Check for previous cached local uid & token
            //

            if(model == "user")
            {
                // If no uniqueId was set beforehand, it is loaded from the Keychain, with the
                // GetStreamUniqueKey names tried as a fallback. A preset uniqueId is written to
                // the Keychain instead.
                if(string.IsNullOrEmpty(uniqueId))
                {
                    uniqueId = Keychain.Get(UID_KEY, string.Empty);
                    token    = Keychain.Get(TOKEN_KEY, string.Empty);
                    if(string.IsNullOrEmpty(uniqueId))
                    {
                        uniqueId = Keychain.Get(BuildVersion.GetStreamUniqueKey(UID_KEY), string.Empty);
                        token    = Keychain.Get(BuildVersion.GetStreamUniqueKey(TOKEN_KEY), string.Empty);
                    }
                }
                else
                {
                    // We want to save it again
                    Keychain.Set(UID_KEY, uniqueId);
                    Keychain.Set(TOKEN_KEY, token);
                }
                userUniqueId = uniqueId;
                userToken = token;
            }


            if(model == "tuning" && !string.IsNullOrEmpty(uniqueId))
            {
                // For the "tuning" model, the uid sent to the server becomes uniqueId, then ":",
                // then BuildVersion.gameVersionMajorMinor.
                uniqueId = uniqueId + ":" + BuildVersion.gameVersionMajorMinor;
            }

            // Init done
            ready = true;
        }

        void OnDestroy()
        {
            // Removes the two handlers that Init added.
            messenger.onPushMessage -= OnPushMessage;
            messenger.onConnect-= OnConnect;
        }

        void Start()
        {
        }


        void OnConnect()
        {
            Sync();
        }

        /// <summary>
        /// Replays every existing section as Added and then Modified, followed by one Finish with a
        /// null section. A late subscriber therefore sees the same event sequence that a live sync
        /// would produce.
        /// </summary>
        public void Subscribe(OnSectionChange cbSectionChanged)
        {
            onSectionChange += cbSectionChanged;

            EnumSections(null, (ds) =>
            {
                cbSectionChanged(SectionChange.Added, ds);
                cbSectionChanged(SectionChange.Modified, ds);
            });

            cbSectionChanged(SectionChange.Finish, null);
        }

        public void Unsubscribe(OnSectionChange cbSectionChange)
        {
            onSectionChange -= cbSectionChange;
        }

        //
        // Local store
        //

        static void NullOnSectionChange(SectionChange change, DataSection ds)
		{
		}

        public delegate void OnSectionChange(SectionChange change, DataSection ds);

        /// <summary>
        /// The event starts with a no-op handler, so it can be raised without a null check even
        /// when no subscriber is attached.
        /// </summary>
        event OnSectionChange onSectionChange = NullOnSectionChange;

        public DataSection CreateSection(string name)
        {
            // A duplicate name logs an error and returns null, leaving the existing section
            // unchanged.
            if (sections.ContainsKey(name))
            {
                Debug.LogError("section already exists: " + name);
                return null;
            }

            DataSection ds = new DataSection(this);
            ds.name = name;
            // With no delimiter in the name, the id is the whole name and the type stays null.
            ds.id = name;
            ds.type = null;

            int index = name.IndexOf(GROUPDELIM);
            if (index > -1)
            {
                ds.id = name.Substring(index + 1);
                ds.type = name.Substring(0, index);
            }

            // Stored under the full name, which is also the key used by Save and the one the
            // server sends back.
            sections[name] = ds;

            // Handler exceptions are logged, so the section is still stored and returned.
            try
            {
                onSectionChange(SectionChange.Added, ds);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
            }

            return ds;
        }

        /// <summary>
        /// Lookup order is full name first, then id, then type. The id and type matches return the
        /// first hit in dictionary enumeration order, so with "item_sword" and "item_shield"
        /// present, GetSection("item") returns whichever is enumerated first.
        /// </summary>
        public DataSection GetSection(string name)
        {
            DataSection ds;
            if(sections.TryGetValue(name, out ds))
            {
                return ds;
            }

            foreach(var kvp in sections)
            {
                if(kvp.Value.id == name)
                {
                    return kvp.Value;
                }
            }
            foreach(var kvp in sections)
            {
                if(kvp.Value.type == name)
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        public delegate void EnumSectionsCallback(DataSection section);

        public void EnumSections(string type, EnumSectionsCallback cb)
        {
            // sections is null when Init returned early without a messenger.
            if(sections == null)
                return;

            foreach(var kvp in sections)
            {
                // A null type matches every section. Sections whose names have no delimiter have a
                // null type, so they are matched only when the type argument is null.
                if(type == null || kvp.Value.type == type)
                {
                    cb(kvp.Value);
                }
            }
        }

        //
        // Sync to/from server
        //

        void Save(Json json)
        {
            // Every request carries uid and model. Token is added only when it is non-empty.
            json.Name("uid")    .Value(uniqueId);
            json.Name("model").Value(model);

            if (!string.IsNullOrEmpty(token))
            {
                json.Name("token")  .Value(token);
            }

            // Serialize modified sections
            foreach (var kvp in sections)
            {
                // Only modified sections are written, each as an object under its full name.
                // Clearing each section's own flag is left to DataSection.Save.
                if (kvp.Value.modified == false)
                    continue;

                json.Name(kvp.Key).BeginObject();

                kvp.Value.Save(json);

                json.EndObject();
            }

            // Clearing the flag here means any edit made while the request is in flight sets it
            // again and is sent with a later sync.
            modified = false;
        }

        //
        //
        // Execution Queue
        //
        //
        public struct ExecData
        {
            public string       cmd;
            public FillParamsCallback fillcb;
            public ResultCallback     cb;
            public int          messageIndex;
            /// <summary>
            /// A default ExecData has valid set to false, which Update reads as "nothing in
            /// flight".
            /// </summary>
            public bool         valid;
        };

        Queue<ExecData> execQueue;

        /// <summary>
        /// The slot for the one command currently awaiting a reply. It is reset to the default
        /// after its reply is handled.
        /// </summary>
        ExecData currentExec = new ExecData();
        
        long lastSyncTime;
        /// <summary>
        /// One key's update from a reply. oldv is null when the key did not exist before.
        /// </summary>
        public class DataChange
        {
            public string    sect;
            public string    key;
            public DataSection ds;
            public DataType  type;
            public object    oldv;
            public object    newv;
        }
        
        void Update()
        {
            // At most one command is started per frame, and only when none is in flight. This
            // check runs before the throttle, so it happens every frame.
            if (!currentExec.valid && execQueue.Count > 0)
            {
                currentExec = execQueue.Dequeue();
                ExecuteNext();
            }
            
            // Auto-sync runs at most once per 1000 units of TimeHelper.timeSinceStartup. For
            // example, with lastSyncTime at 5000, a frame at 5600 returns here and a frame at 6000
            // continues.
            if (lastSyncTime + 1000 > TimeHelper.timeSinceStartup)
                return;

            lastSyncTime = TimeHelper.timeSinceStartup;

            if ( ! modified)
                return;

            // While a command is in flight, modified stays set, so the sync is retried at the next
            // interval.
            if(currentExec.valid)
                return;

            // Sync only enqueues; the request is sent on a later frame when Update dequeues it.
            Sync();
        }

        void OnPushMessage(string id, List<ParseNode> payload)
        {
            // handle push msg, e.g. { "gu3sync", "uid", _uid }
            if (id != "gu3sync")
                return;

            // Each Let token named "uid" is followed by its value node. A push carrying a
            // different uid is ignored.
            for (int i=0; i<payload.Count; i++)
            {
                if (payload[i].token != ParseToken.Let || (string)payload[i].value != "uid" )
                    continue;

                string recvUid = payload[i+1].value as string;

                if (recvUid != uniqueId)
                    return;
            }

            // res and changes are null here, so "_custom" entries are dropped and no change list
            // is built.
            SyncReply(payload, null, null);
        }
        
        public DataChange FindChange( string sect, string key, List<DataChange> list )
        {
            // A linear search that returns the first entry matching both section and key, or null
            // if none matches.
            for (int i=0; i<list.Count; ++i)
            {
                DataChange c = list[i];
                
                if (c.sect == sect && c.key == key)
                {
                    return c;
                }
            }
            return null;
        }

        public delegate void ResultCallback(string error, Dictionary<string,ParseNode> recv, List<DataChange> changes);

        public void Sync(ResultCallback cb = null)
        {
            if(cb == null)
            {
                // A missing callback is replaced with a no-op, so later code can call it without
                // checks.
                cb = (error, recv, changes) => {};
            }
            if (string.IsNullOrEmpty(uniqueId))
            {
                if (allowNew)
                {
                    string cmd  = "gu3new";
                    // Both commands send an empty "_custom" object. ExecuteNext still adds the
                    // uid, model and modified sections through Save.
                    Execute(cmd, (json) => {}, cb);
                }
                else
                {
                    cb(null, null, null);
                }
            }
            else
            {
                string cmd  = "gu3sync";
                Execute(cmd, (json) => {}, cb);
            }
        }

        public delegate void FillParamsCallback(Json json);

        /// <summary>
        /// Only enqueues the command. Update sends queued commands one at a time in FIFO order, and
        /// fillcb writes into the "_custom" object of the request.
        /// </summary>
        public void Execute(string cmd, FillParamsCallback fillcb, ResultCallback cb)
        {
            ExecData cmdData;
            cmdData = new ExecData();
            cmdData.cmd = cmd;
            cmdData.fillcb = fillcb;
            cmdData.cb = cb;
            cmdData.valid = true;

            execQueue.Enqueue(cmdData);
        }

        public delegate void SetIdAndTokenCallback(string err);

        /// <summary>
        /// If a uid is active, "gu3close" is queued and the switch continues in its reply;
        /// otherwise it continues at once. On error, cb gets the error and no state is changed. On
        /// success, every section is deleted with Deleted events, pending commands are dropped, and
        /// the new uid and token are stored. Then cb is called directly for an empty uid, or after
        /// a "gu3sync" reply with that reply's error.
        /// </summary>
        public void SetIdAndToken(string uid, string token, SetIdAndTokenCallback cb)
        {
            SetIdAndTokenCallback fn = (error) => {
                if(error != null)
                {
                    cb(error);
                    return;
                }

                //
                // we have a proper uid & token
                //
                if(sections != null)
                {
                    // Sections are copied to a list first, because removing dictionary entries
                    // while enumerating that dictionary throws.
                    List<DataSection> removeSections = new List<DataSection>();
                    foreach(var keyValuePair in sections)
                    {
                        removeSections.Add(keyValuePair.Value);
                    }
                    foreach(var section in removeSections)
                    {
                        sections.Remove(section.name);
                        try
                        {
                            onSectionChange(SectionChange.Deleted, section);
                        }
                        catch(System.Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                    }
                }
                // Replacing the queue discards every command queued under the old identity.
                execQueue = new Queue<ExecData>(8); // no more execute
                sections = new Dictionary<string, DataSection>();

                if(model == "user")
                {
                    userUniqueId = uid;
                    userToken = token;
                    Keychain.Set(UID_KEY, uid);
                    Keychain.Set(TOKEN_KEY, token);
                }

                this.uniqueId = uid;
            
                this.token = token;

                // With an empty uid nothing is synced now. A later Sync would send "gu3new" if
                // allowNew is set.
                if(string.IsNullOrEmpty(uid))
                {
                    cb(null);
                }
                else
                {
                    Execute("gu3sync", (json) => {}, (err, res, ch) => { cb(err); });
                }
            };

            if(string.IsNullOrEmpty(uniqueId))
            {
                // It's already closed, so we can proceed as if we just closed it
                fn(null);
            }
            else
            {
                string cmd  = "gu3close";
                Execute(cmd, (json) => {}, (error, recv, changes) => {
                    fn(error);
                });
            }
        }

        /// <summary>
        /// recv is a flat list in which each Let name node is followed by its value node at i+1.
        /// Known names set the uid, token, fullSync or dev fields or fill res, and brace values are
        /// applied as sections. Touched sections are counted for the Finish event, and with
        /// fullSync, sections the reply did not name are deleted.
        /// </summary>
        void SyncReply(List<ParseNode> recv, Dictionary<string,ParseNode> res, List<DataChange> changes)
        {
            int numChanges = 0;
            bool fullSync = false;
            var processedSections = new List<string>();

            // Handle data
            string recvUid = null;
            string recvToken = null;
            for (int i=0; i<recv.Count; ++i)
            {
                if (recv[i].token != ParseToken.Let)
                    continue;

                // The uid and token are read only for the "user" model; other models ignore the
                // ids the server returns.
                if ((string)recv[i].value == "uid")
                {
                    if(model == "user")
                    {
                        recvUid = recv[i+1].value as string;
                    }
                }
                else if ((string)recv[i].value == "token")
                {
                    if(model == "user")
                    {
                        recvToken = recv[i+1].value as string;
                    }
                }
                else if ((string)recv[i].value == "fullSync")
                {
                    // Only the presence of "fullSync" matters; its value is not read.
                    fullSync = true;
                }
                else if ((string)recv[i].value == "dev" && recv[i+1].token == ParseToken.Int)
                {
                    // Any non-zero Int turns dev on. The value must be a boxed long for the cast.
                    dev = (long)recv[i+1].value != 0 ? true : false;
                    continue;
                }
                else if ((string)recv[i].value == "_custom")
                {
                    // res is null for push replies. A later entry with the same name overwrites an
                    // earlier one.
                    if (res != null)
                    {
                        var _custom = (recv[i+1].value as List<ParseNode>);
                        for (int j=0; j<_custom.Count; ++j)
                        {
                            if(_custom[j].token != ParseToken.Let)
                                continue;
                            res[_custom[j].value as string] = _custom[j+1];
                        }
                    }
                }
                else if (recv[i+1].token == ParseToken.Str)
                {
                    continue;
                }
                else if (recv[i+1].token == ParseToken.Int)
                {
                    continue;
                }
                else if (recv[i+1].token == ParseToken.Float)
                {
                    continue;
                }
                else if (recv[i+1].token == ParseToken.Bracket)
                {
                    continue;
                }
                else if (recv[i+1].token != ParseToken.Brace)
                {
                    continue;
                }
                else
                {
                    // The name becomes the section's full name. An unknown section is created
                    // first, which raises Added even if the same object then deletes it.
                    string sect = recv[i].value as string;

                    DataSection ds;
                    sections.TryGetValue(sect, out ds);

                    // Recorded so the fullSync pass below keeps this section.
                    processedSections.Add(sect);

                    bool deleteSect = false;
                    
                    // object structure: key/value pairs
                    if (ds == null)
                    {
                        ds = CreateSection(sect);
                    }
                    var kva = (recv[i+1].value as List<ParseNode>);
                    for (int k=0; k<kva.Count; k++)
                    {
                        if(kva[k].token != ParseToken.Let)
                            continue;
                        var key = kva[k].value as string;

                        // $delete the section
                        if (key == "$delete")
                        {
                            // "$delete" stops reading the remaining keys. Keys that came before it
                            // in the same object were already applied and recorded.
                            deleteSect = true;
                            break;
                        }

                        var dc = new DataChange();

                        dc.sect = sect;
                        dc.key = key;
                        dc.ds  = ds;

                        DataValue dv = ds.Get(key);
                        // The old value is captured before Set overwrites it, and is null for a
                        // key that did not exist.
                        dc.oldv = dv != null ? dv.value : null;
                        if(dv == null)
                            dv = ds.GetOrCreate(key); // brand new value
                        // A token outside these cases leaves dv unchanged, but newv is still
                        // recorded below.
                        switch (kva[k+1].token)
                        {
                        case ParseToken.Str:
                            dv.Set(DataType.Str, kva[k+1].value, false);
                            break;
                        case ParseToken.Int:
                            dv.Set(DataType.Int, kva[k+1].value, false);
                            break;
                        case ParseToken.Float:
                            dv.Set(DataType.Float, kva[k+1].value, false);
                            break;
                        case ParseToken.Bracket:
                            dv.Set(DataType.List, kva[k+1].value, false);
                            break;
                        case ParseToken.Brace:
                            dv.Set(DataType.Dictionary, kva[k+1].value, false);
                            break;
                        }

                        dc.newv = kva[k+1].value;

                        if(changes != null)
                            changes.Add(dc);
                    }

                    // A deleted section raises Deleted; any other section raises one Modified,
                    // however many keys it had. Both cases count toward Finish.
                    if (deleteSect)
                    {
                        sections.Remove(sect);

                        try
                        {
                            onSectionChange(SectionChange.Deleted, ds);
                        }
                        catch(System.Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                        numChanges++;
                    }
                    else
                    {
                        try
                        {
                            onSectionChange(SectionChange.Modified, ds);
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                        numChanges++;
                    }
                }
            }

            // recvUid and recvToken are read only for the "user" model, so this block runs only
            // there and only when both arrive.
            if(recvUid != null && recvToken != null)
            {
                // we have a new uid/token
                if(recvUid != uniqueId || recvToken != token)
                {
                    uniqueId = recvUid;
                    token = recvToken;
                    if(model == "user")
                    {
                        userUniqueId = recvUid;
                        userToken = recvToken;
                        Keychain.Set(UID_KEY, recvUid);
                        Keychain.Set(TOKEN_KEY, recvToken);
                    }
                }
            }

            // With fullSync, any local section not named in the reply is removed. For example,
            // with local A, B and C and a reply naming A and C, B is deleted, raises Deleted and
            // adds 1 to numChanges. The removals are collected first, because the dictionary
            // cannot change while it is enumerated.
            if(fullSync)
            {
                List<DataSection> deleteSections = null;
                foreach(var kvp in sections)
                {
                    if(processedSections.Contains(kvp.Key))
                    {
                        continue;
                    }
                    if(deleteSections == null)
                    {
                        deleteSections = new List<DataSection>();
                    }
                    deleteSections.Add(kvp.Value);
                }
                if(deleteSections != null)
                {
                    foreach(var _section in deleteSections)
                    {
                        sections.Remove(_section.name);
                        try
                        {
                            onSectionChange(SectionChange.Deleted, _section);
                        }
                        catch(System.Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                        numChanges++;
                    }
                }
            }

            // Finish fires once per reply, and only when a section was modified or deleted.
            // lastChange moves only then.
            if (numChanges > 0)
            {
                try
                {
                    onSectionChange(SectionChange.Finish, null);
                }
                catch (System.Exception ex)
                {
                    Debug.LogException(ex);
                }
                lastChange = TimeHelper.now;
            }
            
            if(OnSyncReady != null)
            {
                OnSyncReady();
            }
        }

        /// <summary>
        /// Builds an object holding "_custom" with fillcb's parameters, an optional readOnly flag,
        /// then uid, model, token and modified sections from Save. In the reply, SyncReply runs
        /// before the command's callback, so the callback sees the applied data and the filled res
        /// and changes. Resetting currentExec afterwards lets Update start the next queued command.
        /// </summary>
        void ExecuteNext()
        {
            var changes = new List<DataChange>();
            var res = new Dictionary<string, ParseNode>();
            
            //
            // Send request
            //
            var json = messenger.GetJsonBuilder().BeginObject();
            
            json.Name("_custom").BeginObject();
            
            currentExec.fillcb(json);
            
            json.EndObject();
            
            if (readOnly)
            {
                json.Name("readOnly").Value(true);
            }

            Save(json);
            
            json.EndObject();

            // The message index returned by Send is kept with the command.
            currentExec.messageIndex = messenger.Send(currentExec.cmd, json.ToString(), 15000, (err, recv) =>
            {
                SyncReply(recv, res, changes);
                currentExec.cb(err, res, changes);
                // no more current
                currentExec = new ExecData();
            });
            
            // Given back only after json.ToString() has produced the request text.
            messenger.AddJsonBuilder(json);
        }
    }
}
