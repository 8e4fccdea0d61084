// Elasticsearch stand-in. Elasticsearch can't be installed here, so this small ASP.NET Core server
// answers the REST calls the plug-in sends, as the engine would: in-memory indices with their settings,
// mappings and aliases, bulk writes with external versions, searches and counts worked out on the stored
// documents, a phrase suggester and _analyze. Text is analysed by one plain analyzer (lower-case, ASCII
// folding, split on what is not a letter or digit); the analysis settings sent are kept, not applied.
// It computes no aggregations. Start: dotnet run --project stubs/Elastic [--urls http://127.0.0.1:9200]
ElasticStandIn.ElasticServer.Build(args).Run();
