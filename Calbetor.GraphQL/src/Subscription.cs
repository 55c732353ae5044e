/*
 * Serves as the GraphQL subscription root and maps .NET method names to GraphQL field names. The
 * most recently constructed instance is kept in a static property, and GraphQLMethod reflects over
 * that instance's runtime type. Before any instance exists, names pass through unchanged.
 */
using System;
using System.Reflection;
using Calbetor.GraphQL.Model.Interfaces;
using HotChocolate.Execution;
using HotChocolate.Subscriptions;
using HotChocolate.Types;

namespace Calbetor.GraphQL
{
    public class Subscription
    {
        private static Subscription Instance { get; set; }

        protected Subscription (Root root)
        {
            Instance = this;

            Root = root;
        }

        public static string GraphQLMethod (string methodName)
        {

            if (Instance == null) { return methodName; }

            var graphQlMethod = Instance.GetType ().GetMethod (methodName);

            if (graphQlMethod == null) { throw new MissingMethodException (methodName + " not found"); }

            var gnm = graphQlMethod.Name;

            if (char.IsUpper (gnm [0]))
            {
                // For example, "Resource" becomes "resource".
                gnm = char.ToLower (gnm [0]) + gnm.Substring (1);
            }

            return gnm;
        }

        public IResource Resource ([HotChocolate.EventMessage] object message) { return Root.Resource; }
        private Root Root { get; set; }
    }
}
