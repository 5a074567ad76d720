// Stand-in for WMI (System.Management), the Windows management service that DeviceFinder asks for
// the connected devices. Mono does not implement WMI and no machine here runs the service, so a
// query finds no objects. Only the members DeviceFinder.FindDevices calls are here.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> properties;

        public ManagementBaseObject(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            return properties[propertyName];
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly IList<ManagementBaseObject> objects;

        public ManagementObjectCollection(IList<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly IEnumerator<ManagementBaseObject> objects;

            internal ManagementObjectEnumerator(IEnumerator<ManagementBaseObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current => objects.Current;

            public bool MoveNext()
            {
                return objects.MoveNext();
            }

            public void Dispose()
            {
                objects.Dispose();
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Runs the query; without a management service there is nothing to match.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new List<ManagementBaseObject>());
        }

        public void Dispose()
        {
        }
    }
}
