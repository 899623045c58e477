/*
 * Represents one labeled value of a contact property, such as a phone number, address or IM
 * account, and renders it either as display text or as vCard lines. Simple properties keep their
 * text in Value, while addresses and IM accounts keep named parts in Entries, read back through
 * GetEntry. GetValue builds one display string. ToVCard appends lines to a shared StringBuilder
 * and advances a caller-owned item counter whenever it writes a grouped itemN line, so the caller
 * must pass the same counter across all values of one card to keep group numbers unique.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using U.Tool;

namespace U.Mobile
{
    /// <summary>
    /// 多列信息
    /// </summary>
    public class MultiValue
    {
        private List<MultiValueEntry> _entries = new List<MultiValueEntry>();
        private int _id;
        private int _identifier;
        private string _label;
        private int _personId;
        private MultiValueProperty _property;
        private string _value;

        /// <summary>
        /// Linear, case-sensitive search that returns the first entry whose Key matches, so with
        /// duplicate keys only the first counts. A missing key yields an empty string rather than
        /// null, which lets callers concatenate results without null checks.
        /// </summary>
        public string GetEntry(string key)
        {
            foreach (MultiValueEntry current in this._entries)
            {
                if (current.Key == key)
                {
                    return current.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps a service name to the vCard property name for that network. Matching is exact and
        /// case-sensitive, and any other service, including an empty one, returns null, which
        /// ToVCard treats as a reason to write nothing.
        /// </summary>
        private string GetIMKey(string service)
        {
            if (service == "AIM")
            {
                return "X-AIM";
            }
            if (service == "ICQ")
            {
                return "X-ICQ";
            }
            if (service == "Jabber")
            {
                return "X-JABBER";
            }
            if (service == "Yahoo")
            {
                return "X-YAHOO";
            }
            if (service == "MSN")
            {
                return "X-MSN";
            }
            return null;
        }

        /// <summary>
        /// 获取制定列的信息
        /// </summary>
        /// <returns></returns>
        public string GetValue()
        {
            // Address text is built piecewise, trimming after each join so empty parts leave no
            // stray separators. Example: Street "1 Main St", ZIP "", City "Springfield", State
            // "IL", Country "USA" gives "1 Main St Springfield IL", a newline, then "USA". All
            // parts empty gives an empty string.
            if (this._property == MultiValueProperty.Address)
            {
                string text = ((this.GetEntry("Street") + System.Environment.NewLine + this.GetEntry("ZIP")).Trim() + " " + this.GetEntry("City")).Trim() + " " + this.GetEntry("State");
                text = text.Trim() + System.Environment.NewLine + this.GetEntry("Country");
                return text.Trim();
            }
            // Shows "username (service)", or just the username when no service is stored. With no
            // username, control falls through to the final return of the raw _value.
            if (this._property == MultiValueProperty.IM)
            {
                string username = this.GetEntry("username");
                if (!string.IsNullOrEmpty(username))
                {
                    string service = this.GetEntry("service");
                    if (!string.IsNullOrEmpty(service))
                    {
                        return string.Concat(new string[]
						{
							username,
							" (",
							service,
							")"
						});
                    }
                    return username;
                }
            }
            else
            {
                if (this._property == MultiValueProperty.Anniversary)
                {
                    double date;
                    // Anniversary values are numeric timestamps stored as text. Parsing uses the
                    // invariant culture, so a '.' decimal separator works on any machine locale.
                    // Empty or non-numeric text returns an empty string, not the raw value.
                    if (!string.IsNullOrEmpty(this._value) && double.TryParse(this._value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out date))
                    {
                        // The number is converted by UTool.SqliteTimestampToDateTime and shown in
                        // the current culture's short date format.
                        DateTime value = UTool.SqliteTimestampToDateTime(date);
                        return value.ToShortDateString();
                    }
                    return "";
                }
            }
            // Phone, email, URL and other simple properties, plus IM values without a username,
            // return the stored value unchanged.
            return this._value;
        }

        /// <summary>
        /// Values with a standard label (the _$!&lt;...&gt;!$_ markers such as Home or Work) get a
        /// TYPE parameter directly. Any other label becomes a grouped pair, an itemN line plus an
        /// itemN.X-ABLabel line carrying the label text, and itemIndex is incremented. Example:
        /// with itemIndex 3, a phone labeled "Office2" writes item3.TEL and item3.X-ABLabel:Office2
        /// and leaves itemIndex at 4, while a phone labeled _$!&lt;Mobile&gt;!$_ writes one
        /// TEL;TYPE=CELL line and leaves it at 3.
        /// </summary>
        public void ToVCard(StringBuilder sb, ref int itemIndex)
        {
            if (this.Property == MultiValueProperty.Address)
            {
                if (this.Label == "_$!<Home>!$_")
                {
                    // ADR fields follow vCard order: the post office box and extended address are
                    // left empty, then street, city, state, ZIP and country. Line breaks in the
                    // street are written as the two-character sequences \r and \n, so the value
                    // stays on one vCard line.
                    sb.AppendLine(string.Format("item{0}.ADR;TYPE=HOME:{1};{2};{3};{4};{5};{6};{7}", new object[]
					{
						itemIndex,
						"",
						"",
						this.GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"),
						this.GetEntry("City"),
						this.GetEntry("State"),
						this.GetEntry("ZIP"),
						this.GetEntry("Country")
					}));
                    // Even standard Home and Work addresses are grouped so the country code can
                    // travel with them as X-ABADR, which is why itemIndex advances here too.
                    sb.AppendLine(string.Format("item{0}.X-ABADR:{1}", itemIndex, this.GetEntry("CountryCode")));
                    itemIndex++;
                    return;
                }
                if (this.Label == "_$!<Work>!$_")
                {
                    sb.AppendLine(string.Format("item{0}.ADR;TYPE=WORK:{1};{2};{3};{4};{5};{6};{7}", new object[]
					{
						itemIndex,
						"",
						"",
						this.GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"),
						this.GetEntry("City"),
						this.GetEntry("State"),
						this.GetEntry("ZIP"),
						this.GetEntry("Country")
					}));
                    sb.AppendLine(string.Format("item{0}.X-ABADR:{1}", itemIndex, this.GetEntry("CountryCode")));
                    itemIndex++;
                    return;
                }
                // Unrecognized address labels are written with TYPE=HOME, and the original label
                // is kept in X-ABLabel.
                sb.AppendLine(string.Format("item{0}.ADR;TYPE=HOME:{1};{2};{3};{4};{5};{6};{7}", new object[]
				{
					itemIndex,
					"",
					"",
					this.GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"),
					this.GetEntry("City"),
					this.GetEntry("State"),
					this.GetEntry("ZIP"),
					this.GetEntry("Country")
				}));
                sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                sb.AppendLine(string.Format("item{0}.X-ABADR:{1}", itemIndex, this.GetEntry("CountryCode")));
                itemIndex++;
                return;
            }
            else if (this.Property == MultiValueProperty.Phone)
            {
                // Standard phone labels map one-to-one onto TEL TYPE parameters and need no group,
                // so itemIndex is left unchanged.
                if (this.Label == "_$!<Home>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=HOME:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Work>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=WORK:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<HomeFAX>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=HOME;TYPE=FAX:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Mobile>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=CELL:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Pager>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=PAGER:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<WorkFAX>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=WORK;TYPE=FAX:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Main>!$_")
                {
                    sb.AppendLine(string.Format("TEL;TYPE=MAIN:{0}", this.Value));
                    return;
                }
                // Any other phone label, such as a custom one, becomes a grouped TEL with the
                // label copied verbatim.
                sb.AppendLine(string.Format("item{0}.TEL:{1}", itemIndex, this.Value));
                sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                itemIndex++;
                return;
            }
            else if (this.Property == MultiValueProperty.Email)
            {
                if (this.Label == "_$!<Home>!$_")
                {
                    sb.AppendLine(string.Format("EMAIL;TYPE=INTERNET;TYPE=HOME:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Work>!$_")
                {
                    sb.AppendLine(string.Format("EMAIL;TYPE=INTERNET;TYPE=WORK:{0}", this.Value));
                    return;
                }
                sb.AppendLine(string.Format("item{0}.EMAIL;TYPE=INTERNET:{1}", itemIndex, this.Value));
                sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                itemIndex++;
                return;
            }
            else if (this.Property == MultiValueProperty.Url)
            {
                if (this.Label == "_$!<Home>!$_")
                {
                    sb.AppendLine(string.Format("URL;TYPE=HOME:{0}", this.Value));
                    return;
                }
                if (this.Label == "_$!<Work>!$_")
                {
                    sb.AppendLine(string.Format("URL;TYPE=WORK:{0}", this.Value));
                    return;
                }
                sb.AppendLine(string.Format("item{0}.URL:{1}", itemIndex, this.Value));
                sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                itemIndex++;
                return;
            }
            else if (this.Property == MultiValueProperty.IM)
            {
                // An IM value is written only when GetIMKey knows its service and a username
                // exists; otherwise nothing is appended and itemIndex stays the same.
                string iMKey = this.GetIMKey(this.GetEntry("service"));
                string entry = this.GetEntry("username");
                if (!string.IsNullOrEmpty(iMKey) && !string.IsNullOrEmpty(entry))
                {
                    if (this.Label == "_$!<Home>!$_")
                    {
                        sb.AppendLine(string.Format("{0};TYPE=HOME:{1}", iMKey, entry));
                        return;
                    }
                    if (this.Label == "_$!<Work>!$_")
                    {
                        sb.AppendLine(string.Format("{0};TYPE=WORK:{1}", iMKey, entry));
                        return;
                    }
                    sb.AppendLine(string.Format("item{0}.{1}:{2}", itemIndex, iMKey, entry));
                    sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                    itemIndex++;
                    return;
                }
            }
            else
            {
                if (this.Property == MultiValueProperty.Anniversary)
                {
                    double date;
                    // Uses the same invariant-culture parse as GetValue. An unparsable anniversary
                    // writes nothing, and a valid one is written as yyyy-MM-dd whatever the
                    // locale.
                    if (!string.IsNullOrEmpty(this._value) && double.TryParse(this._value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out date))
                    {
                        DateTime value = UTool.SqliteTimestampToDateTime(date);
                        sb.AppendLine(string.Format("item{0}.X-ABDATE:{1}", itemIndex, value.ToString("yyyy-MM-dd")));
                        sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                        itemIndex = itemIndex + 1;
                        return;
                    }
                }
                else
                {
                    // Related names are always grouped because their label exists only in
                    // X-ABLabel. Property types not handled above write nothing.
                    if (this.Property == MultiValueProperty.RelatedNames)
                    {
                        sb.AppendLine(string.Format("item{0}.X-ABRELATEDNAMES:{1}", itemIndex, this.Value));
                        sb.AppendLine(string.Format("item{0}.X-ABLabel:{1}", itemIndex, this.Label));
                        itemIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Must not be set to null, because GetEntry enumerates the list directly.
        /// </summary>
        public List<MultiValueEntry> Entries
        {
            get
            {
                return this._entries;
            }
            set
            {
                this._entries = value;
            }
        }

        public int Id
        {
            get
            {
                return this._id;
            }
            set
            {
                this._id = value;
            }
        }

        public int Identifier
        {
            get
            {
                return this._identifier;
            }
            set
            {
                this._identifier = value;
            }
        }

        /// <summary>
        /// Either a standard marker string such as _$!&lt;Home&gt;!$_, which ToVCard turns into a
        /// TYPE parameter, or free text written out as X-ABLabel.
        /// </summary>
        public string Label
        {
            get
            {
                return this._label;
            }
            set
            {
                this._label = value;
            }
        }

        public int PersonId
        {
            get
            {
                return this._personId;
            }
            set
            {
                this._personId = value;
            }
        }

        public MultiValueProperty Property
        {
            get
            {
                return this._property;
            }
            set
            {
                this._property = value;
            }
        }

        public string Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
            }
        }
    }

}
