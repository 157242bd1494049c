/*
 * Base of cached entities, which EntityBaseCache drops once Expiry has passed.
 */
using System;

namespace SelraNia.Shared.Web.Common.Entities
{
    public class EntityBase
    {
        public DateTime Expiry { get; set; }
    }
}
