/*
 * Builds the create-index request body as a string from an IndexSchemaContext.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public interface IIndexSchemaBuilder
{
    string BuildCreateIndexBody(IndexSchemaContext context);
}
