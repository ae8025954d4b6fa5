// Stand-in for Aspose.Email: mail queries (MailQuery and its builders). A query is kept as a list of conditions that the
// stand-in mail stores (PersonalStorage, EWSClient) test each message against.
using Aspose.Email.Mapi;

namespace Aspose.Email.Tools.Search
{
    public class MailQuery
    {
        internal List<Func<MailMessage, MapiMessageFlags, bool>> Conditions { get; } = new List<Func<MailMessage, MapiMessageFlags, bool>>();

        internal bool Matches(MailMessage message, MapiMessageFlags flags) => Conditions.All(c => c(message, flags));
    }

    public class DateComparisonField
    {
        private readonly MailQueryBuilder _builder;
        private readonly Func<MailMessage, DateTime> _value;

        internal DateComparisonField(MailQueryBuilder builder, Func<MailMessage, DateTime> value)
        {
            _builder = builder;
            _value = value;
        }

        public void Since(DateTime date) => _builder.Query.Conditions.Add((m, f) => _value(m) >= date);

        public void Before(DateTime date) => _builder.Query.Conditions.Add((m, f) => _value(m) < date);
    }

    public class StringComparisonField
    {
        private readonly MailQueryBuilder _builder;
        private readonly Func<MailMessage, string> _value;

        internal StringComparisonField(MailQueryBuilder builder, Func<MailMessage, string> value)
        {
            _builder = builder;
            _value = value;
        }

        public void Equals(string value) => _builder.Query.Conditions.Add((m, f) => string.Equals(_value(m)?.Trim('<', '>'), value?.Trim('<', '>'), StringComparison.OrdinalIgnoreCase));

    }

    public class MailQueryBuilder
    {
        internal MailQuery Query { get; } = new MailQuery();

        public DateComparisonField SentDate => new DateComparisonField(this, m => m.Date);

        /// <summary>
        /// InternalDate tests the same Date as SentDate. In Aspose it is the date the mail server
        /// received the message.
        /// </summary>
        public DateComparisonField InternalDate => new DateComparisonField(this, m => m.Date);

        public StringComparisonField MessageId => new StringComparisonField(this, m => m.MessageId);

        public MailQuery GetQuery() => Query;
    }
}

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorageQueryBuilder : Aspose.Email.Tools.Search.MailQueryBuilder
    {
        public void HasNoFlags(MapiMessageFlags flags) => Query.Conditions.Add((m, f) => (f & flags) == 0);
    }
}
