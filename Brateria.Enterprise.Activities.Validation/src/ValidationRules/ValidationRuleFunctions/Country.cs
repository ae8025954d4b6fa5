/*
 * Countries as plain enum members with implicit values from 0 in declared order, so reordering
 * changes each member's number.
 */
namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions
{
public enum Country
{
	Austria,
	CzechRepublic,
	Germany,
	Latvia,
	Poland,
	Spain,
	Belgium,
	Denmark,
	Greece,
	Lithuania,
	Portugal,
	Sweden,
	Bulgaria,
	Estonia,
	Hungary,
	Luxembourg,
	Romania,
	UnitedKingdom,
	Croatia,
	Finland,
	Ireland,
	Malta,
	Slovakia,
	Cyprus,
	France,
	Italy,
	Netherlands,
	Slovenia
}
}
