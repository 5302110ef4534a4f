/*
 * Copies property values from one object to another by reflection. Properties are matched by name,
 * and only when the destination can accept the source's type.
 */
using System;
using System.Linq;

namespace AppWriter.Extensions
{
    public static class ReflectionExtensions
    {
        public static void CopyProperties(object source, object destination)
        {
            // If any this null throw an exception
            if (source == null || destination == null)
            {
                throw new Exception("source and/or destination is null");
            }

            // Getting the Types of the objects
            var typeDest = destination.GetType();
            // Both types are runtime types, so properties that exist only on a derived instance
            // are included.
            var typeSrc = source.GetType();

            // Collect all the valid properties to map
            var results = from srcProp in typeSrc.GetProperties()
                                         let targetProperty = typeDest.GetProperty(srcProp.Name)
                                         where srcProp.CanRead
                                         && targetProperty != null
                                         && (targetProperty.GetSetMethod(true) != null && !targetProperty.GetSetMethod(true).IsPrivate)
                                         && (targetProperty.GetSetMethod(true).Attributes & System.Reflection.MethodAttributes.Static) == 0
                                         && targetProperty.PropertyType
                                                .IsAssignableFrom(srcProp.PropertyType)
                                         select new { sourceProperty = srcProp, targetProperty = targetProperty };
            //map the properties
            foreach (var props in results)
            {
                // Values are assigned as-is, so reference-typed properties end up shared between
                // the two objects.
                props.targetProperty.SetValue(destination, props.sourceProperty.GetValue(source, null), null);
            }
        }
    }
}
