/*
 * Parses JSON, follows a path of property names from the root, sets the final property to a
 * string, and returns the indented text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixdalin.CertificateTool.Application.Helper
{
    internal static class JsonFileHelper
    {
        public static String ReplaceJson(string jsonString, List<string> jsonChildNames, string replaceValue)
        {
            dynamic data = JsonConvert.DeserializeObject(jsonString);
            var lastChild = GetLastChild(data, jsonChildNames, 0);

            lastChild.Value = replaceValue;
            return data.ToString();
        }

        private static dynamic GetLastChild(dynamic jsonObj, List<string> jsonChildNames, int index)
        {
            foreach (var childNode in jsonObj)
            {
                string childName = childNode.Name;
                // A match at the last index returns the property; an earlier match descends. With
                // ["a","b"] on {"a":{"b":1}} and "x", the result is {"a":{"b":"x"}}.
                if (childName == jsonChildNames[index] && jsonChildNames.Count - 1 == index)
                    return childNode;
                else if (childName == jsonChildNames[index])
                    return GetLastChild(childNode.Value, jsonChildNames, index + 1);
            }

            return null;
        }
    }
}
