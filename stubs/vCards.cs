// Stand-in for the Thought.vCards library (no registry serves it): reads and writes vCard 2.1
// files with the members the contact export and import call. Written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Thought.vCards
{
    /// <summary>
    /// One contact card. Text fields are empty, not null, when the card has no value.
    /// </summary>
    public class vCard
    {
        public string GivenName = string.Empty, FamilyName = string.Empty, AdditionalNames = string.Empty, NamePrefix = string.Empty, NameSuffix = string.Empty;
        public string Organization = string.Empty, Department = string.Empty, Title = string.Empty, Role = string.Empty, Mailer = string.Empty;
        public DateTime? BirthDate;
        public List<string> Nicknames = new List<string>();
        public List<vCardPhone> Phones = new List<vCardPhone>();
        public List<vCardEmailAddress> EmailAddresses = new List<vCardEmailAddress>();
        public List<vCardDeliveryAddress> DeliveryAddresses = new List<vCardDeliveryAddress>();
        public List<vCardIm> Im = new List<vCardIm>();
        public List<vCardNote> Notes = new List<vCardNote>();
        public List<vCardPhoto> Photos = new List<vCardPhoto>();

        public vCard()
        {
        }

        /// <summary>
        /// Reads the first card of a .vcf file (system default encoding unless a line names its charset).
        /// </summary>
        public vCard(string path)
        {
            List<string> lines = new List<string>();
            foreach (string line in File.ReadAllLines(path, Encoding.Default))
            {
                // Folded lines go on with a space; quoted-printable lines go on after a final '='.
                if (lines.Count > 0 && (line.StartsWith(" ") || line.StartsWith("\t") || (lines[lines.Count - 1].EndsWith("=") && lines[lines.Count - 1].ToUpper().Contains("QUOTED-PRINTABLE"))))
                {
                    string last = lines[lines.Count - 1];
                    lines[lines.Count - 1] = last.EndsWith("=") ? last.Substring(0, last.Length - 1) + line : last + line.TrimStart();
                }
                else
                {
                    lines.Add(line);
                }
            }
            foreach (string line in lines)
            {
                if (line.Trim().ToUpper() == "END:VCARD")
                {
                    break;
                }
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                List<string> parameters = line.Substring(0, colon).Split(';').ToList();
                string name = parameters[0].ToUpper();
                parameters.RemoveAt(0);
                string raw = line.Substring(colon + 1);
                string[] parts = raw.Split(';').Select(p => Decode(p, parameters)).ToArray();
                string value = Decode(raw, parameters);
                string type = string.Join(";", parameters.Where(p => p.IndexOf('=') < 0 && p.ToUpper() != "INTERNET" && p.ToUpper() != "QUOTED-PRINTABLE" && p.ToUpper() != "BASE64")
                    .Concat(parameters.Where(p => p.ToUpper().StartsWith("TYPE=")).Select(p => p.Substring(5))));
                switch (name)
                {
                    case "N":
                        FamilyName = Part(parts, 0); GivenName = Part(parts, 1); AdditionalNames = Part(parts, 2); NamePrefix = Part(parts, 3); NameSuffix = Part(parts, 4);
                        break;
                    case "NICKNAME": Nicknames.Add(value); break;
                    case "ORG": Organization = Part(parts, 0); Department = Part(parts, 1); break;
                    case "TITLE": Title = value; break;
                    case "ROLE": Role = value; break;
                    case "MAILER": Mailer = value; break;
                    case "NOTE": Notes.Add(new vCardNote(value)); break;
                    case "TEL": Phones.Add(new vCardPhone(value, type)); break;
                    case "EMAIL": EmailAddresses.Add(new vCardEmailAddress(value, type)); break;
                    case "IMPP": Im.Add(new vCardIm { Imdata = value, ImType = type }); break;
                    case "BDAY":
                        DateTime date;
                        if (DateTime.TryParse(value, out date))
                        {
                            BirthDate = date;
                        }
                        break;
                    case "ADR":
                        DeliveryAddresses.Add(new vCardDeliveryAddress { Street = Part(parts, 2), City = Part(parts, 3), Region = Part(parts, 4), PostalCode = Part(parts, 5), AddressType = type });
                        break;
                    case "PHOTO":
                        // Every PHOTO value is taken as base64 here, so a photo given by an
                        // address makes Convert throw a FormatException. Thought.vCards keeps such
                        // a photo as a link instead.
                        Photos.Add(new vCardPhoto(Convert.FromBase64String(raw.Trim())));
                        break;
                }
            }
        }

        private static string Part(string[] parts, int index)
        {
            return index < parts.Length ? parts[index] : string.Empty;
        }

        private static string Decode(string text, List<string> parameters)
        {
            if (!parameters.Any(p => p.ToUpper().EndsWith("QUOTED-PRINTABLE")))
            {
                return text;
            }
            string charset = parameters.Where(p => p.ToUpper().StartsWith("CHARSET=")).Select(p => p.Substring(8)).FirstOrDefault();
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.Add((byte)text[i]);
                }
            }
            return (charset == null ? Encoding.Default : Encoding.GetEncoding(charset)).GetString(bytes.ToArray());
        }
    }

    /// <summary>
    /// A telephone number and its type text (for example "HOME" or "FAX;WORK").
    /// </summary>
    public class vCardPhone
    {
        public string FullNumber, PhoneType;

        public vCardPhone(string fullNumber, string phoneType)
        {
            FullNumber = fullNumber;
            PhoneType = phoneType;
        }
    }

    /// <summary>
    /// An e-mail address and its type text.
    /// </summary>
    public class vCardEmailAddress
    {
        public string Address, EmailType;

        public vCardEmailAddress(string address, string emailType)
        {
            Address = address;
            EmailType = emailType;
        }
    }

    /// <summary>
    /// A postal address and its type text.
    /// </summary>
    public class vCardDeliveryAddress
    {
        public string Street = string.Empty, City = string.Empty, Region = string.Empty, PostalCode = string.Empty, AddressType = string.Empty;
    }

    /// <summary>
    /// An instant-messaging address (IMPP line) and its type text.
    /// </summary>
    public class vCardIm
    {
        public string Imdata, ImType;
    }

    /// <summary>
    /// A note.
    /// </summary>
    public class vCardNote
    {
        public string Text;

        public vCardNote(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// A photo held as its image bytes.
    /// </summary>
    public class vCardPhoto
    {
        private readonly byte[] data;

        public vCardPhoto(byte[] data)
        {
            this.data = data;
        }

        public byte[] GetBytes()
        {
            return data;
        }
    }

    /// <summary>
    /// Writer options.
    /// </summary>
    [Flags]
    public enum vCardStandardWriterOptions
    {
        Default = 0,
        UseQuotedPrintable = 1
    }

    /// <summary>
    /// Writes a card as vCard 2.1. With UseQuotedPrintable, values that are not plain ASCII are
    /// written as quoted-printable UTF-8.
    /// </summary>
    public class vCardStandardWriter
    {
        /// <summary>
        /// Nothing in this stub reads these two flags. Its photos hold only bytes, and Write always
        /// puts them inline as base64. In Thought.vCards the flags decide whether photos given by
        /// an internet or local address are fetched and embedded.
        /// </summary>
        public bool EmbedInternetImages, EmbedLocalImages;
        public vCardStandardWriterOptions Options;

        public void Write(vCard card, TextWriter output)
        {
            output.WriteLine("BEGIN:VCARD");
            output.WriteLine("VERSION:2.1");
            Line(output, "N", "", card.FamilyName, card.GivenName, card.AdditionalNames, card.NamePrefix, card.NameSuffix);
            Line(output, "FN", "", (card.GivenName + " " + card.FamilyName).Trim());
            foreach (string nickname in card.Nicknames.Where(n => !string.IsNullOrEmpty(n)))
            {
                Line(output, "NICKNAME", "", nickname);
            }
            Line(output, "ORG", "", card.Organization, card.Department);
            Line(output, "TITLE", "", card.Title);
            Line(output, "ROLE", "", card.Role);
            Line(output, "MAILER", "", card.Mailer);
            if (card.BirthDate.HasValue)
            {
                Line(output, "BDAY", "", card.BirthDate.Value.ToString("yyyy-MM-dd"));
            }
            card.Phones.ForEach(p => Line(output, "TEL", p.PhoneType, p.FullNumber));
            card.EmailAddresses.ForEach(e => Line(output, "EMAIL", e.EmailType, e.Address));
            card.Im.ForEach(i => Line(output, "IMPP", i.ImType, i.Imdata));
            card.DeliveryAddresses.ForEach(a => Line(output, "ADR", a.AddressType, "", "", a.Street, a.City, a.Region, a.PostalCode, ""));
            card.Notes.ForEach(n => Line(output, "NOTE", "", n.Text));
            card.Photos.ForEach(p => output.WriteLine("PHOTO;ENCODING=BASE64:" + Convert.ToBase64String(p.GetBytes()) + Environment.NewLine));
            output.WriteLine("END:VCARD");
        }

        private void Line(TextWriter output, string name, string type, params string[] values)
        {
            if (values.All(string.IsNullOrEmpty))
            {
                return;
            }
            string head = name + (string.IsNullOrEmpty(type) ? "" : ";" + type);
            string text = string.Join(";", values.Select(v => v ?? ""));
            if ((Options & vCardStandardWriterOptions.UseQuotedPrintable) != 0 && text.Any(c => c > 126 || c < 32))
            {
                head += ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE";
                text = string.Concat(Encoding.UTF8.GetBytes(text).Select(b => b > 126 || b < 32 || b == '=' ? "=" + b.ToString("X2") : ((char)b).ToString()));
            }
            output.WriteLine(head + ":" + text);
        }
    }
}
