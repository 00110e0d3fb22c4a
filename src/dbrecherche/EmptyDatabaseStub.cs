/*
 * Declares an empty class in the dbrecherche namespace, holding no state or behavior.
 */
using recherchedb;
namespace dbrecherche
{
    public class EmptyDatabaseStub
    {
    }
}
