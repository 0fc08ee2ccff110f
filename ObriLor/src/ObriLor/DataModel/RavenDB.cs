/*
 * Gives the program a single embedded document store, whose data is kept in obrilor\Data under the
 * user's application data folder. The first read of Instance builds and initializes the store, and
 * every later read returns that same object.
 */
using System;
using System.IO;
using Raven.Client;
using Raven.Client.Embedded;

namespace ObriLor.DataModel
{
    /// <summary>
    /// The document store that keeps the queue (TorrentStatus documents) across runs, under
    /// AppData\obrilor.
    /// </summary>
    class RavenDB
    {
        private static RavenDB instance;

        public static RavenDB Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RavenDB();
                }
                return instance;
            }
        }

        public IDocumentStore dbStore { get; private set; }

        private RavenDB()
        {
            string userFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The store is initialized before it is assigned, so dbStore never holds a store that
            // has not been initialized.
            dbStore = new EmbeddableDocumentStore { DataDirectory = Path.Combine(userFolder, "obrilor", "Data") }.Initialize();
        }
    }
}
