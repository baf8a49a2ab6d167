/*
 * Contract to load a state definition by id and save one.
 */
using System;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public interface ISDDefinitionHelper
    {
        SDDefinition Load(Int32 id);
        Boolean Save(SDDefinition definition);
    }
}
