using System.Collections.Generic;
using Fluent.Net;

namespace RenviNo.SyrvePOS.SmartGuardPlugin
{
    // Looks a message up in the contexts in the order given and formats it; an unknown id is
    // returned as it is.
    public class TranslationService
    {
        private readonly MessageContext[] contexts;

        public TranslationService(MessageContext[] contexts)
        {
            this.contexts = contexts;
        }

        public static IDictionary<string, object> Args(string name, object value)
        {
            return new Dictionary<string, object> { { name, value } };
        }

        public string GetString(string id)
        {
            return GetString(id, null);
        }

        public string GetString(string id, IDictionary<string, object> args)
        {
            foreach (var context in contexts)
            {
                var message = context?.GetMessage(id);
                if (message != null)
                    return context.Format(message, args);
            }
            return id;
        }
    }
}
