/*
 * Lets Where.GetPredicates descend into compound operators via their child operators and used
 * fields.
 */
using SPQueryToSql.ApplicationObjects;
using SPQueryToSql.ApplicationObjects.CAML;
using System.Collections.Generic;

namespace SPQueryToSql
{
    internal interface IOperatorContainer
    {
        List<BaseOperator> Operators { get; }
        List<FieldInfo> UsedFields { get; }
    }
}
