using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace QuickCast
{
    /// <summary>
    /// The Windows DNS client, which also answers the service-discovery lookups (PTR, SRV, A).
    /// </summary>
    public static class NativeDns
    {
        private const ushort TypeA = 1;
        private const ushort TypePtr = 12;
        private const ushort TypeSrv = 33;
        private const int NameError = 9003;
        private const int NoRecords = 9501;
        private const int FreeRecordList = 1;

        /// <summary>An SRV record's target host and port.</summary>
        public sealed class SrvRecord
        {
            public SrvRecord(string target, int port)
            {
                Target = target;
                Port = port;
            }

            public string Target { get; }
            public int Port { get; }
        }

        /// <summary>The instance names registered under a service type.</summary>
        public static List<string> QueryPtr(string name)
        {
            return Query(name, TypePtr, data => Marshal.PtrToStringUni(Marshal.ReadIntPtr(data)));
        }

        /// <summary>The first SRV record of an instance, or null when it has none.</summary>
        public static SrvRecord QuerySrv(string name)
        {
            // DNS_SRV_DATA: target pointer, then priority, weight and port as 16-bit words.
            return Query(name, TypeSrv, data => new SrvRecord(
                Marshal.PtrToStringUni(Marshal.ReadIntPtr(data)),
                (ushort)Marshal.ReadInt16(data, IntPtr.Size + 4))).FirstOrDefault();
        }

        /// <summary>The first IPv4 address of a host as text, or null when it has none.</summary>
        public static string QueryA(string name)
        {
            return Query(name, TypeA, data =>
            {
                var bytes = new byte[4];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return new IPAddress(bytes).ToString();
            }).FirstOrDefault();
        }

        /// <summary>
        /// Reads the records of the asked type out of the DNS_RECORD list, whose data union follows
        /// a header of two pointers and four 32-bit fields. A missing name or an empty answer is no
        /// error; any other status throws.
        /// </summary>
        private static List<T> Query<T>(string name, ushort type, Func<IntPtr, T> read)
        {
            var found = new List<T>();
            IntPtr list;
            var status = DnsQuery_W(name, type, 0, IntPtr.Zero, out list, IntPtr.Zero);
            if (status == NameError || status == NoRecords) return found;
            if (status != 0) throw new Win32Exception(status);
            try
            {
                for (var record = list; record != IntPtr.Zero; record = Marshal.ReadIntPtr(record))
                {
                    // The list may carry other types too, e.g. a CNAME in front of the answer.
                    if ((ushort)Marshal.ReadInt16(record, 2 * IntPtr.Size) != type) continue;
                    found.Add(read(record + 2 * IntPtr.Size + 16));
                }
            }
            finally
            {
                DnsRecordListFree(list, FreeRecordList);
            }
            return found;
        }

        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DnsQuery_W(string name, ushort type, int options, IntPtr extra, out IntPtr results, IntPtr reserved);

        [DllImport("dnsapi.dll")]
        private static extern void DnsRecordListFree(IntPtr list, int freeType);
    }
}
