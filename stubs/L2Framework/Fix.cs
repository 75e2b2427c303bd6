// Stand-in for the FIX message classes of the L2 general function library: the tags, the entry
// and the message that L2 Logon builds and reads. Fields are written as tag=value, each ended by SOH.
using System;
using System.Collections.Generic;
using System.Text;

namespace L2.GeneralFunctionLibrary.Fix
{
    public enum FixTag
    {
        Account = 1,
        MsgType = 35,
        Sender = 49,
        Target = 56,
        Text = 58,
        EncryptMethod = 98,
        XmlData = 213,
        ReservedUse1 = 5001,
        ReservedUse2 = 5002,
        PreviewRelease = 5003,
        ExchangeMappings = 5004,
        NyseEnhancedDataFeed = 5005,
        LastMifidError = 5006,
        HFTClients = 5007,
        SOHProvisioningEntity = 5008
    }

    public class FixEntry
    {
        public FixTag Tag { get; set; }
        public string Value { get; set; }
    }

    public class FixMessage
    {
        public const char Soh = '\x01';
        private readonly List<FixEntry> _entries = new List<FixEntry>();

        public FixMessage()
        {
        }

        public FixMessage(string text)
        {
            if (string.IsNullOrEmpty(text))
                throw new FormatException("Empty FIX message");
            foreach (var field in text.Split(new[] { Soh }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = field.IndexOf('=');
                int tag;
                if (equals < 0 || !int.TryParse(field.Substring(0, equals), out tag))
                    throw new FormatException("Bad FIX field: " + field);
                _entries.Add(new FixEntry { Tag = (FixTag)tag, Value = field.Substring(equals + 1) });
            }
        }

        public void Set(FixTag tag, string value)
        {
            var entry = GetEntry(tag);
            if (entry == null)
                _entries.Add(new FixEntry { Tag = tag, Value = value });
            else
                entry.Value = value;
        }

        public bool Exists(FixTag tag)
        {
            return GetEntry(tag) != null;
        }

        public FixEntry GetEntry(FixTag tag)
        {
            return _entries.Find(x => x.Tag == tag);
        }

        public bool TryGet(FixTag tag, ref FixEntry entry)
        {
            entry = GetEntry(tag);
            return entry != null;
        }

        public bool TryGet(FixTag tag, out string value)
        {
            var entry = GetEntry(tag);
            value = entry == null ? null : entry.Value;
            return entry != null;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var entry in _entries)
                text.Append((int)entry.Tag).Append('=').Append(entry.Value).Append(Soh);
            return text.ToString();
        }
    }
}
