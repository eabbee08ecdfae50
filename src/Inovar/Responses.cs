// Response and list types of the larger program's service layer that this library returns.
namespace galnevex.Services.Responses
{
    public class Result
    {
        public bool Ok { get; set; }

        /// <summary>
        /// Derived from Ok, so the two can never disagree.
        /// </summary>
        public bool IsError => !Ok;

        public string Message { get; set; }

        /// <summary>
        /// Message stays null on success.
        /// </summary>
        public static Result FromOk() => new Result { Ok = true };

        public static Result FromError(string message) => new Result { Ok = false, Message = message };
    }

    public class Result<T> : Result
    {
        public T Value { get; set; }

        public static Result<T> FromOk(T value) => new Result<T> { Ok = true, Value = value };

        public static Result<T> FromOk(string message, T value) => new Result<T> { Ok = true, Message = message, Value = value };

        /// <summary>
        /// Hides the base FromError so calls on Result&lt;T&gt; return Result&lt;T&gt;; Value stays
        /// default(T), for example null for reference types or 0 for int.
        /// </summary>
        public new static Result<T> FromError(string message) => new Result<T> { Ok = false, Message = message };
    }
}

namespace galnevex.Services.Models
{
    public class NamedItem<T>
    {
        public NamedItem(T key, string name)
        {
            Key = key;
            Name = name;
        }

        public T Key { get; set; }

        public string Name { get; set; }
    }

    public class SelectableNamedItem<T> : NamedItem<T>
    {
        /// <summary>
        /// Key and Name go through the base constructor; all three stay settable afterwards.
        /// </summary>
        public SelectableNamedItem(T key, string name, bool selected) : base(key, name)
        {
            Selected = selected;
        }

        public bool Selected { get; set; }
    }
}
