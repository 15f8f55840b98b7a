/*
 * Parses text shaped like "name=value&name=value" into this dictionary, keeping the raw text in
 * OriginalValue. Characters go to the name buffer until '=', then to the value buffer until '&'.
 * Only values are URL-unescaped, and a repeated name gets its values joined with commas. Null or
 * empty text leaves the dictionary empty.
 */
using SignageWin.Exceptions;
using System;
using System.Collections.Generic;
using System.Text;

namespace SignageWin.BrowserInterface {
    public class Parameter : Dictionary<string, string> {
        public string OriginalValue { get; private set; }

        public Parameter(string parameter) : base() {
            OriginalValue = parameter;

            var sb = new StringBuilder();
            var sbValue = new StringBuilder(); ;
            var nameMode = true;

            if (string.IsNullOrEmpty(parameter)) {
                return;
            }

            // An '=' met while reading a value is kept as part of it, so "a=b=c" gives a → "b=c".
            foreach (var ch in parameter) {
                if (nameMode) {
                    if (ch.Equals('=')) {
                        nameMode = false;
                    } else {
                        sb.Append(ch);
                    }
                    continue;
                }

                // At '&' the pair is stored and both buffers are reset. For example, "a=1&a=2"
                // stores a → "1" and then a → "1,2".
                if (ch.Equals('&')) {
                    nameMode = true;
                    var value = System.Uri.UnescapeDataString(sbValue.ToString());
                    if (ContainsKey(sb.ToString())) {
                        value = this[sb.ToString()] + "," + value;
                    }
                    this[sb.ToString()] = value;
                    sb.Clear();
                    sbValue.Clear();
                    continue;
                }

                sbValue.Append(ch);
            }

            //不正なパラメータ文字列
            if (nameMode) {
                // The text ended while a name was being read. This happens with "a" or with a
                // trailing '&' as in "a=1&".
                throw new ParameterException(parameter);
            }

            // The last pair has no '&' after it, so it is stored here, with the same comma merge.
            var lastValue = System.Uri.UnescapeDataString(sbValue.ToString());
            if (ContainsKey(sb.ToString())) {
                lastValue = this[sb.ToString()] + "," + lastValue;
            }
            this[sb.ToString()] = lastValue;
        }
    }
}
