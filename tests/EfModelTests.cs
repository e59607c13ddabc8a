/*
 * Checks the audit decorators on two plain test classes that only share column names with the data
 * model. The tests assert that the creator setters also fill the matching modifier field, that
 * IS_ACTIVE keeps a value already set, and that IS_DELETE is overwritten. They also assert that a
 * class lacking a property is left alone.
 */
using Renvelio.Backend.EFMODEL;
using Xunit;

namespace Security.Tests
{
    public class EfModelTests
    {
        public class Record
        {
            public string CREATOR { get; set; }
            public string MODIFIER { get; set; }
            public string APP_CREATOR { get; set; }
            public string APP_MODIFIER { get; set; }
            public string GROUP_CODE { get; set; }
            public short? IS_ACTIVE { get; set; }
            public short? IS_DELETE { get; set; }
        }

        public class ModifierOnly
        {
            public string MODIFIER { get; set; }
            public string APP_MODIFIER { get; set; }
        }

        [Fact]
        public void DecoratorsFillAuditFields()
        {
            // IS_DELETE starts at 1, so the expected 0 below shows that IsDeleteDecorator
            // overwrites a set value instead of filling only a null.
            Record record = new Record { IS_DELETE = 1 };
            CreatorDecorator.Set(record, "alice");
            AppCreatorDecorator.Set(record, "app");
            GroupCodeDecorator.Set(record, "G1");
            // IS_ACTIVE is null here and is expected to become 1.
            IsActiveDecorator.Set(record);
            IsDeleteDecorator.Set(record);
            Assert.Equal(new object[] { "alice", "alice", "app", "app", "G1", (short?)1, (short?)0 },
                new object[] { record.CREATOR, record.MODIFIER, record.APP_CREATOR, record.APP_MODIFIER, record.GROUP_CODE, record.IS_ACTIVE, record.IS_DELETE });

            // A second round of setters must change only the modifier fields and keep the creator
            // values from the first round.
            ModifierDecorator.Set(record, "bob");
            AppModifierDecorator.Set(record, "app2");
            Assert.Equal(new[] { "alice", "bob", "app", "app2" }, new[] { record.CREATOR, record.MODIFIER, record.APP_CREATOR, record.APP_MODIFIER });
        }

        [Fact]
        public void IsActiveKeepsItsValue()
        {
            // A 0 that is already set must survive, unlike IS_DELETE above.
            Record record = new Record { IS_ACTIVE = 0 };
            IsActiveDecorator.Set(record);
            Assert.Equal((short?)0, record.IS_ACTIVE);
        }

        [Fact]
        public void RecordWithoutThePropertyIsLeftUnchanged()
        {
            // ModifierOnly has none of the properties these decorators write, so the test passes
            // only if they neither throw nor touch the two fields it has.
            ModifierOnly record = new ModifierOnly { MODIFIER = "old", APP_MODIFIER = "old" };
            CreatorDecorator.Set(record, "new");
            AppCreatorDecorator.Set(record, "new");
            GroupCodeDecorator.Set(record, "new");
            IsDeleteDecorator.Set(record);
            Assert.Equal(new[] { "old", "old" }, new[] { record.MODIFIER, record.APP_MODIFIER });
        }
    }
}
