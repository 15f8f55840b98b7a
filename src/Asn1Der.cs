/*
 * Three shared static tables map string keys to integer ASN.1 tag numbers, forms and classes.
 */
using System.Collections.Generic;

internal class Asn1Der {
    internal static Dictionary<string, int> TagNumbers;
    internal static Dictionary<string, int> TagForms;
    internal static Dictionary<string, int> TagClasses;
}
