/*
 * Builds a tree of menu groups from slash-separated paths; each node holds child groups by name,
 * an optional action and a sort key.
 */
using System;
using System.Collections.Generic;
using Eco.Handles;
using Eco.UmlRt;
using Eco.Actions.Runtime;

namespace AppCompleteGeneric.Services
{
	internal class MenuList
	{
		internal Dictionary<string, MenuList> Nodes = new Dictionary<string, MenuList>();
		internal AbstractActionRuntime AbstractAction = null;
		internal string SubMenuGroupSortKey = "";

		/// <summary>
		/// Walks or creates one node per path segment and returns the last node's child dictionary.
		/// For example, "A/B/" trims to "A/B", ensures A and then B under it, and returns B's
		/// Nodes. Every node on the path is given sortkey, overwriting any earlier value.
		/// </summary>
		internal Dictionary<string, MenuList> ResolveSubMenuGroupToMenuList(string s, string sortkey)
		{
			s = s.Trim();
			if (s.Length > 0 && s[s.Length - 1] == '/')
				s = s.Substring(0, s.Length - 1);
			if (string.IsNullOrEmpty(s))
				return Nodes;
			else
			{
				var parts = s.Split('/');
				if (!Nodes.ContainsKey(parts[0]))
				{
					Nodes.Add(parts[0], new MenuList());
				}
				Nodes[parts[0]].SubMenuGroupSortKey = sortkey;
				return Nodes[parts[0]].ResolveSubMenuGroupToMenuList(AllButFirst(parts), sortkey);
			}
		}

		/// <summary>
		/// Rejoins the segments after the first with '/', or returns an empty string when there is
		/// only one segment.
		/// </summary>
		private string AllButFirst(string[] parts)
		{
			bool first = true;
			string rest = "";
			foreach (string part in parts)
			{
				if (!first)
				{
					rest = rest + part + "/";
				}
				first = false;
			}
			if (rest == "")
				return "";
			else
				return rest.Substring(0, rest.Length - 1);
		}

	}
}
