/*
 * Each test builds its own executor through Host, around a fresh Root wrapping a Bab resource, and
 * lets Library.ConfigureSchema finish the schema. Tests then check either the printed schema text
 * or the JSON of executed requests, matched as substrings after all white space is stripped.
 * Reservation and busy state live in the Root of one executor, so a mutation and the reads that
 * check it must go to the same executor. The last two tests check the topic channel and the
 * method-name lookup without building a schema.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calbetor.BioApp.GraphQL.Types;
using Calbetor.GraphQL;
using Calbetor.GraphQL.BaseClasses;
using Calbetor.GraphQL.Model.Data.ResourceData;
using HotChocolate;
using HotChocolate.Execution;
using HotChocolate.Execution.Configuration;
using HotChocolate.Subscriptions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Abstractions;

public class ResourceSchemaTests
{
    readonly ITestOutputHelper _output;
    public ResourceSchemaTests (ITestOutputHelper output) { _output = output; }

    // The caller's part: a resource with one status object, and the host's subscription type.
    class Bab : AbstractResource
    {
        /// <summary>
        /// A new array is built on each read; its one door property with value "no" is what the
        /// query test later finds as "value":"no".
        /// </summary>
        public override IEnumerable<ResourceStatusObject> StatusObjects => new[] {
            new ResourceStatusObject { Name = "door", Properties = new[] { new ResourceStatusObject.ResourceStatusObjectProperty { Name = "open", Value = "no" } } } };
    }
    class BabSubscription : Subscription { public BabSubscription (Root root) : base (root) { } }

    /// <summary>
    /// A new ServiceCollection per call means no reservation or subscription carries over between
    /// tests. configure runs after the query and subscription types are added and before the
    /// provider is built, so whatever it registers reaches the executor.
    /// </summary>
    static Task<IRequestExecutor> Host (Action<IRequestExecutorBuilder> configure)
    {
        var services = new ServiceCollection ().AddCalbetorGraphQL ();
        services.AddSingleton (new Root (new Bab ()));
        services.AddSingleton<BabSubscription> ();
        var builder = services.AddGraphQL ().AddQueryType<Root> ().AddSubscriptionType<SubscriptionType<BabSubscription>> ();
        configure (builder);
        return services.BuildServiceProvider ().GetRequestExecutorAsync ().AsTask ();
    }

    // The result as JSON without white space.
    static async Task<string> Run (IRequestExecutor executor, string query)
        => Squash ((await executor.ExecuteAsync (query)).ToJson ());

    /// <summary>
    /// \s removes every white-space character, including those inside string values, so "message":
    /// "Reserved" becomes "message":"Reserved" and expected fragments must be written without
    /// spaces.
    /// </summary>
    static string Squash (string json) => System.Text.RegularExpressions.Regex.Replace (json, "\\s", "");

    [Fact]
    public async Task Schema_is_built_and_printed ()
    {
        var schema = (await Host (b => b.ConfigureSchema (s => Library.ConfigureSchema (s)))).Schema.ToString ();
        _output.WriteLine (schema);

        Assert.Contains ("type Resource implements IResource", schema);
        Assert.Contains ("setReserved(input: ReserveResourceInput!): MutationStatus!", schema);
        Assert.Contains ("type StatusObject implements IResourceStatusObject", schema);
        Assert.Contains ("implements IResourceStatusObjectProperty", schema);
        Assert.Contains ("type MutationStatus implements IMutationStatus", schema);
        Assert.Contains ("resource: Resource", schema);
    }

    [Fact]
    public async Task Schema_builder_overload_builds_the_executor_schema ()
    {
        var builder = SchemaBuilder.New ().AddQueryType<Root> ().AddSubscriptionType<SubscriptionType<BabSubscription>> ();
        Library.ConfigureSchema (builder);
        var schema = builder.Create ().ToString ();

        Assert.Contains ("releaseReserved: MutationStatus!", schema);
        // The whole printed schema from the SchemaBuilder overload must equal the one from the
        // executor-builder overload, so both paths add the same types and fields.
        Assert.Equal ((await Host (Library.ConfigureSchema)).Schema.ToString (), schema);
    }

    [Fact]
    public async Task Resource_is_reserved_and_read_by_query ()
    {
        var executor = await Host (Library.ConfigureSchema);

        var json = await Run (executor, "{ resource { setReserved(input: { executionTreeId: \"t1\", serviceName: \"s1\", userName: \"u1\" }) { mutationId executionState } } }");
        Assert.Contains ("\"executionState\":\"COMPLETED\"", json);
        var id = MutationId (json);

        // One request reads the reservation fields and status objects and looks up two mutation
        // statuses by alias: done uses the real id and reports Reserved, while unknown uses "x"
        // and comes back null without adding an errors entry.
        json = await Run (executor, "{ resource { reserved reservedForExecutionTreeId reservedByServiceName reservedByUserName statusObjects { name properties { name value } } "
            + "done: mutationStatus(input: { mutationId: \"" + id + "\" }) { message } unknown: mutationStatus(input: { mutationId: \"x\" }) { message } } }");
        Assert.DoesNotContain ("errors", json);
        Assert.Contains ("\"reserved\":true", json);
        Assert.Contains ("\"reservedForExecutionTreeId\":\"t1\"", json);
        Assert.Contains ("\"reservedByUserName\":\"u1\"", json);
        Assert.Contains ("\"value\":\"no\"", json);
        Assert.Contains ("\"done\":{\"message\":\"Reserved\"}", json);
        Assert.Contains ("\"unknown\":null", json);

        // The result of releaseReserved is not checked; the read that follows shows the flag
        // cleared and the user name reset to null.
        await Run (executor, "{ resource { releaseReserved { message } } }");
        json = await Run (executor, "{ resource { reserved reservedByUserName } }");
        Assert.Contains ("\"reserved\":false", json);
        Assert.Contains ("\"reservedByUserName\":null", json);
    }

    static string MutationId (string json)
    {
        // 14 is the length of "mutationId":" so start lands on the first character of the id; for
        // {"mutationId":"m7"} the substring up to the next quote is m7.
        var start = json.IndexOf ("\"mutationId\":\"") + 14;
        return json.Substring (start, json.IndexOf ('"', start) - start);
    }

    [Fact]
    public async Task Subscription_delivers_resource_after_set_busy ()
    {
        var executor = await Host (Library.ConfigureSchema);
        await using var result = await executor.ExecuteAsync ("subscription { resource { busy } }");
        var stream = result.ExpectResponseStream ().ReadResultsAsync ().GetAsyncEnumerator ();

        // The read is started before setBusy runs, so it is already waiting when the change is
        // published.
        var next = stream.MoveNextAsync ().AsTask ();
        Assert.Contains ("\"executionState\":\"COMPLETED\"", await Run (executor, "{ resource { setBusy(input: { busy: true }) { executionState } } }"));

        // Racing the read against a 5 second delay makes a missing event fail the test instead of
        // hanging it; Assert.Same checks which task finished first.
        Assert.Same (next, await Task.WhenAny (next, Task.Delay (5000)));
        Assert.True (await next);
        Assert.Contains ("\"busy\":true", Squash (stream.Current.ToJson ()));
    }

    [Fact]
    public async Task AddCalbetorGraphQL_registers_one_channel_for_sending_and_receiving ()
    {
        var provider = new ServiceCollection ().AddCalbetorGraphQL ().BuildServiceProvider ();
        var sender = provider.GetRequiredService<ITopicEventSender> ();
        var receiver = provider.GetRequiredService<ITopicEventReceiver> ();
        // One object serves both interfaces, so anything sent on a topic reaches receivers
        // resolved from the same provider.
        Assert.Same (sender, receiver);

        var events = (await receiver.SubscribeAsync<object> ("resource")).ReadEventsAsync ().GetAsyncEnumerator ();
        var next = events.MoveNextAsync ().AsTask ();
        await sender.SendAsync<object> ("resource", "changed");
        Assert.Same (next, await Task.WhenAny (next, Task.Delay (5000)));
        Assert.Equal ("changed", events.Current);
    }

    [Fact]
    public void GraphQLMethod_maps_method_names_and_fails_on_unknown ()
    {
        new BabSubscription (new Root (new Bab ()));

        // "Resource" maps to "resource", while a name with no matching method throws
        // MissingMethodException.
        Assert.Equal ("resource", Subscription.GraphQLMethod ("Resource"));
        Assert.Throws<MissingMethodException> (() => Subscription.GraphQLMethod ("Resources"));
    }
}
