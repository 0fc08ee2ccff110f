/*
 * Provides editor autocomplete: filters that are null, empty or shorter than three characters
 * return null; longer ones query IMDBapi and return each result's l value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfControls.Editors;
using ObriLor.Helpers;
using System.Collections;

namespace ObriLor
{
    public class IMDBprovider: ISuggestionProvider
    {
        public System.Collections.IEnumerable GetSuggestions(string filter)
        {

            if (String.IsNullOrEmpty(filter)) return null;
            if(filter.Length < 3) return null;

            List<IMDBapi.IMDBresp> suggestions = IMDBapi.Instance.GetIMDBautocomplete(filter);
            if (suggestions == null) return null;

            // Select is lazy, so the projection runs only when the caller enumerates the result.
            return suggestions.Select(s => s.l);
        }
    }


}
