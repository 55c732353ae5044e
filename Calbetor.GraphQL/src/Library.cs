/*
 * Registers ResourceType with either a request-executor builder or a schema builder, so both setup
 * paths expose the same resource type.
 */
using Calbetor.GraphQL.Model.Input.Types;
using Calbetor.GraphQL.Model.Types;
using HotChocolate.Configuration;
using HotChocolate;
using HotChocolate.Execution.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Calbetor.GraphQL
{
  public static class Library
  {
    public static void ConfigureSchema (IRequestExecutorBuilder c)
    {
      c.AddType<ResourceType> ();
    }

    public static void ConfigureSchema (ISchemaBuilder schemaBuilder)
    {
      schemaBuilder.AddType<ResourceType> ();
    }
  }
}
