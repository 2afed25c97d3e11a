/*
 * Keeps settings as XML behind one process-wide instance. Every read loads config.xml afresh, or
 * an empty config root when the file is absent. Every write loads the file, replaces the elements
 * of that name with the new one, creates the folder and saves, all under one lock. Nothing is
 * cached, so a value written through any instance is seen by the next read through any other.
 * GetProp and SetProp handle one text value; GetProps and the list SetProp handle an element whose
 * children are the items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Container {
    /// <summary>
    /// Keeps the program's settings in "config.xml" in its folder under the user's application
    /// data. A value is an element; a list is an element with one child per item.
    /// </summary>
    public class ConfigProvider {
        #region Singleton implementation
        protected static ConfigProvider instance;
        protected static readonly object syncRoot = new object();

        /// <summary>
        /// Double-checked creation: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that race on the first call from each making an instance.
        /// </summary>
        public static ConfigProvider Instance {
            get {
                if (instance == null) {
                    lock (syncRoot) {
                        if (instance == null) {
                            instance = new ConfigProvider();
                        }
                    }
                }

                return instance;
            }
        }
        #endregion Singleton implementation

        /// <summary>
        /// The folder is named after the entry assembly, so an entry assembly named BeldaRo gives
        /// ApplicationData/BeldaRo/config.xml.
        /// </summary>
        readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Assembly.GetEntryAssembly().GetName().Name, "config.xml");

        public string GetProp(string name) {
            XElement element = Load().Element(name);
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// Null when the list was never set.
        /// </summary>
        public List<string> GetProps(string name) {
            XElement element = Load().Element(name);
            // Each direct child's text becomes an item, whatever the child's name. A list saved
            // empty still leaves its element, so GetProps returns an empty list for it, not null.
            return element == null ? null : element.Elements().Select(e => e.Value).ToList();
        }

        public void SetProp(string name, string value) {
            Save(name, new XElement(name, value));
        }

        public void SetProp(string name, string itemName, List<string> list) {
            Save(name, new XElement(name, list.Select(item => new XElement(itemName, item))));
        }

        XElement Load() {
            // This is the same lock Save holds when it calls Load, which works because a lock can
            // be taken again on the thread that holds it.
            lock (syncRoot) {
                return File.Exists(filePath) ? XElement.Load(filePath) : new XElement("config");
            }
        }

        void Save(string name, XElement element) {
            lock (syncRoot) {
                XElement config = Load();
                // Removing every element of this name first leaves exactly one afterwards, even if
                // the file held duplicates, so Element(name) finds the new value.
                config.Elements(name).Remove();
                config.Add(element);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                config.Save(filePath);
            }
        }
    }
}
