namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>
    /// Keeps one object in a JSON file. The file is read when the storage is made, if it exists,
    /// and written by Save.
    /// </summary>
    public class Storage<T> where T : new()
    {
        protected readonly object sync = new object();

        private readonly string fileName;

        protected T data;

        public Storage(string fileName)
        {
            this.fileName = fileName;
            data = File.Exists(fileName) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName)) : new T();
        }

        public T GetData() => data;

        public void RemoveAllData()
        {
            lock (sync)
            {
                data = new T();
            }
        }

        public void Save()
        {
            lock (sync)
            {
                File.WriteAllText(fileName, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }
    }

    /// <summary>
    /// Keeps one entry an order. A new entry for an order replaces that order's old one.
    /// </summary>
    public class ListStorage<T> : Storage<List<T>> where T : SbpData
    {
        public ListStorage(string fileName) : base(fileName)
        {
        }

        public T GetData(Guid orderId)
        {
            lock (sync)
            {
                return data.FirstOrDefault(a => a.orderId == orderId);
            }
        }

        public List<T> GetAllData()
        {
            lock (sync)
            {
                return data.ToList();
            }
        }

        public void AddData(T item)
        {
            lock (sync)
            {
                data.RemoveAll(a => a.orderId == item.orderId);
                data.Add(item);
            }
        }
    }
}
