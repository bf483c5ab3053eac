using System;
using System.Collections.Generic;
using System.Reflection;

namespace CYNOVIA.Application
{
    [Serializable]
    // Specifies that the type to which this attribute is applied is an action executable in a call session.
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ActionAttribute : Attribute
    {
        // XML tags that will be mapped to the Action type to which this attribute is applied.
        public readonly List<string> xmlTags;

        public ActionAttribute(params string[] xmlTags)
        {
            this.xmlTags = new List<string>(xmlTags);
        }
    }

    public static class Actions
    {
        public static readonly Dictionary<string, Type> actionsByTag = new Dictionary<string, Type>();

        /// <summary>
        /// Initialize the actions from the specified assembly.
        /// </summary>
        /// <param name="assembly">Assembly containing the actions.</param>
        public static void Initialize(Assembly assembly)
        {
            foreach (Type actionType in assembly.GetTypes())
            {
                if (actionType.IsSubclassOf(typeof(CYNOVIA.Application.Action)))
                {
                    object[] attrs = actionType.GetCustomAttributes(typeof(ActionAttribute), false);
                    if (attrs.Length > 0)
                    {
                        ActionAttribute actionAttr = (ActionAttribute)(attrs[0]);
                        foreach (string xmlTag in actionAttr.xmlTags)
                        {
                            actionsByTag.Add(xmlTag, actionType);
                        }}}}
        }

        // Initialize the actions from the executing assembly.
        public static void Initialize()
        {
            Actions.Initialize(Assembly.GetExecutingAssembly());
        }
    }
}
