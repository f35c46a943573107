/*
 * Collects display lines in insertion order, skipping blank input, and joins them with commas or
 * newlines. AddLine stores a null, which string.Join renders as an empty item, so it gives a blank
 * line in AsText.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
  public class Strings
  {
    private readonly List<string> _list;

    public IEnumerable<string> AsLines
    {
      get { return _list; }
    }

    public Strings()
    {
      _list = new List<string>();
    }

    public void AddText(string text, string defaultText = null)
    {
      if (string.IsNullOrWhiteSpace(text))
      {
        text = defaultText;
      }

      if (string.IsNullOrWhiteSpace(text))
      {
        return;
      }

      _list.Add(text);
    }

    public void AddLine()
    {
      _list.Add(null);
    }

    public void AddTextIfNew(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
      {
        return;
      }

      // The duplicate check is an exact, case-sensitive match against the lines already held.
      if (_list.Contains(text))
      {
        return;
      }

      _list.Add(text);
    }

    public void AddDate(string date, string ignoreThisDate)
    {
      if (string.IsNullOrWhiteSpace(date))
      {
        date = "unknown";
      }

      // A blank date has already become "unknown" here, so passing "unknown" as ignoreThisDate
      // also drops missing dates.
      if (ignoreThisDate != null && date == ignoreThisDate)
      {
        return;
      }

      AddText(date);
    }

    public void AddQuantity(string description, decimal? value, string units)
    {
      string valueString;

      // Hack: Remove any additional decimal places
      if (value.GetValueOrDefault() != 0)
      {
        // Whole values use N0, so 1234.00 becomes "1,234" with the current culture's group
        // separator, while 2.50 keeps its default form "2.50"; zero and null give no value text at
        // all.
        valueString = value % 1 == 0 ? value.Value.ToString("N0") : value.ToString();
      }
      else
      {
        valueString = null;
      }

      if (string.IsNullOrEmpty(description) && valueString == null)
      {
        return;
      }

      // A description that already ends in the units is taken as complete, e.g. "Take 5 ml" with
      // units "ml" is added unchanged and the value is not appended.
      if (description != null && units != null && description.EndsWith(units))
      {
        AddText(description);
        return;
      }

      AddText(string.IsNullOrEmpty(description) ? $"{valueString} {units}" : valueString == null ? description : $"{description}, {valueString} {units}");
    }

    public string AsCommaString()
    {
      return string.Join(", ", _list);
    }

    public string AsText()
    {
      return string.Join(Environment.NewLine, _list);
    }
  }
}
