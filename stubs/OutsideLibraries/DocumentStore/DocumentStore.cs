// Stand-in for the RavenDB embedded document store (not served here): a store kept in a folder, whose
// sessions load, track, store and delete documents and write them on SaveChanges. The documents are
// kept by LiteDB (served), one collection per type, in DataDirectory\documents.db.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;

namespace Raven.Client
{
	public interface IDocumentStore : IDisposable
	{
		IDocumentStore Initialize();
		IDocumentSession OpenSession();
	}

	public interface IDocumentSession : IDisposable
	{
		IQueryable<T> Query<T>();
		void Store(object entity);
		void Delete<T>(T entity);
		void SaveChanges();
	}
}

namespace Raven.Client.Embedded
{
	public class EmbeddableDocumentStore : IDocumentStore
	{
		// Only properties that can be read back are data; computed ones are left out. Strings come back as stored.
		internal static readonly BsonMapper Mapper = new BsonMapper { TrimWhitespace = false, EmptyStringToNull = false, ResolveMember = (type, member, map) => { if (map.Setter == null) map.FieldName = null; } };

		public string DataDirectory { get; set; }

		internal string FileName { get { return Path.Combine(DataDirectory, "documents.db"); } }

		public IDocumentStore Initialize() {
			Directory.CreateDirectory(DataDirectory);
			return this;
		}

		public IDocumentSession OpenSession() {
			return new DocumentSession(this);
		}

		public void Dispose() {
		}
	}

	class DocumentSession : IDocumentSession
	{
		readonly EmbeddableDocumentStore store;
		// loaded or saved entities with their document ids
		readonly Dictionary<object, BsonValue> tracked = new Dictionary<object, BsonValue>();
		readonly List<object> added = new List<object>();
		readonly List<object> deleted = new List<object>();

		public DocumentSession(EmbeddableDocumentStore store) {
			this.store = store;
		}

		// The database file is opened for each call only, so another store on the same folder can use it.
		LiteDatabase Open() {
			return new LiteDatabase(store.FileName, EmbeddableDocumentStore.Mapper);
		}

		public IQueryable<T> Query<T>() {
			var found = new List<T>();
			using (var db = Open()) {
				foreach (var doc in db.GetCollection(typeof(T).Name).FindAll()) {
					var entity = EmbeddableDocumentStore.Mapper.ToObject<T>(doc);
					tracked[entity] = doc["_id"];
					found.Add(entity);
				}
			}
			return found.AsQueryable();
		}

		public void Store(object entity) {
			if (!tracked.ContainsKey(entity) && !added.Contains(entity))
				added.Add(entity);
		}

		public void Delete<T>(T entity) {
			if (!added.Remove(entity) && tracked.ContainsKey(entity))
				deleted.Add(entity);
		}

		// Deletes, then writes back every tracked entity (with the changes made to it) and inserts the new ones.
		public void SaveChanges() {
			using (var db = Open()) {
				foreach (var entity in deleted) {
					db.GetCollection(entity.GetType().Name).Delete(tracked[entity]);
					tracked.Remove(entity);
				}
				deleted.Clear();
				foreach (var pair in tracked) {
					var doc = EmbeddableDocumentStore.Mapper.ToDocument(pair.Key.GetType(), pair.Key);
					doc["_id"] = pair.Value;
					db.GetCollection(pair.Key.GetType().Name).Update(doc);
				}
				foreach (var entity in added)
					tracked[entity] = db.GetCollection(entity.GetType().Name).Insert(EmbeddableDocumentStore.Mapper.ToDocument(entity.GetType(), entity));
				added.Clear();
			}
		}

		public void Dispose() {
		}
	}
}
