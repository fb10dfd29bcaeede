/*
 * Checks groups and companies on the handheld: their static members, their dynamic criteria listed
 * by Ordinal, and how each criterion's column and value are rewritten for the handheld. A second
 * test shows that a company the desktop empties leaves a contact's handheld list.
 */
using System;
using System.Collections;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;

public class ConduitGroupTests
{
	/// <summary>
	/// Registers a new column ID in the API's device-sync column table under its table and column
	/// names, so criteria can point at it.
	/// </summary>
	static Guid Column(ConduitHarness h, string table, string column)
	{
		Guid id = Guid.NewGuid();
		h.Api.DeviceSync.Columns[id] = new string[] { table, column };
		return id;
	}

	[Fact]
	public void GroupsAndCompaniesGoWithMembersAndCriteriaInOrderOnHandheldColumns()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		GroupRecord grp = ConduitHarness.New<GroupRecord>();
		grp.GroupStaticContacts.Add(ann.ActRecordID);
		GroupCriteriaRecord birthday = ConduitHarness.New<GroupCriteriaRecord>();
		birthday.GroupID = grp.ActRecordID;
		birthday.GroupQueryID = birthday.ActRecordID;
		birthday.ColumnID = Column(h, "TBL_CONTACT", "BIRTHDATE");
		birthday.ValueString1 = "2024-03-05";
		// Ordinal 2 here and 1 on the name criterion; the group's handheld DynamicMembership lists
		// the name criterion first, although it is sent second.
		birthday.Ordinal = 2;
		GroupCriteriaRecord name = ConduitHarness.New<GroupCriteriaRecord>();
		name.GroupID = grp.ActRecordID;
		name.GroupQueryID = name.ActRecordID;
		name.ColumnID = Column(h, "TBL_OPPORTUNITY", "Name");
		name.ValueString1 = "2024-03-05";
		name.Ordinal = 1;
		CompanyRecord comp = ConduitHarness.New<CompanyRecord>();
		comp.CompanyStaticContacts.Add(ann.ActRecordID);
		CompanyCriteriaRecord unmapped = ConduitHarness.New<CompanyCriteriaRecord>();
		unmapped.CompanyID = comp.ActRecordID;
		unmapped.CompanyQueryID = unmapped.ActRecordID;
		unmapped.ColumnID = Column(h, "TBL_CONTACT", "NOT_ON_HANDHELD");
		unmapped.ValueString1 = "2024-03-05";
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Groups, EntityAction.New, grp, EntityType.GroupCriteria, EntityAction.New, birthday,
			EntityType.GroupCriteria, EntityAction.New, name, EntityType.Companies, EntityAction.New, comp,
			EntityType.CompanyCriteria, EntityAction.New, unmapped);

		GroupRecord grpOnHH = h.Handheld<GroupRecord>(grp.ActRecordID);
		Assert.Equal(new object[] { ann.ActRecordID }, grpOnHH.GroupStaticContacts.ToArray());
		Assert.Equal(new object[] { name.ActRecordID, birthday.ActRecordID }, grpOnHH.DynamicMembership.ToArray());
		GroupCriteriaRecord birthdayOnHH = h.Handheld<GroupCriteriaRecord>(birthday.ActRecordID);
		// The contact birthday column gets ColumnEnum 0 and the ContactRecord criteria type, and
		// its year-first value is rewritten as month/day/year.
		Assert.Equal(0, birthdayOnHH.ColumnEnum);
		Assert.Equal(Maps.Mapping.CriteriaFor.ContactRecord, birthdayOnHH.CriteriaType);
		Assert.Equal("03/05/2024", birthdayOnHH.ValueString1);
		GroupCriteriaRecord nameOnHH = h.Handheld<GroupCriteriaRecord>(name.ActRecordID);
		// On an opportunity column the same value text is kept as sent.
		Assert.Equal(36, nameOnHH.ColumnEnum);
		Assert.Equal("2024-03-05", nameOnHH.ValueString1);
		CompanyRecord compOnHH = h.Handheld<CompanyRecord>(comp.ActRecordID);
		Assert.Equal(new object[] { ann.ActRecordID }, compOnHH.CompanyStaticContacts.ToArray());
		Assert.Equal(new object[] { unmapped.ActRecordID }, compOnHH.DynamicMembership.ToArray());
		CompanyCriteriaRecord unmappedOnHH = h.Handheld<CompanyCriteriaRecord>(unmapped.ActRecordID);
		// A column with no handheld mapping gets ColumnEnum -1, and its value is left as it is.
		Assert.Equal(-1, unmappedOnHH.ColumnEnum);
		Assert.Equal("2024-03-05", unmappedOnHH.ValueString1);
	}

	[Fact]
	public void ContactDroppedFromACompanyLosesIt()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		CompanyRecord comp = ConduitHarness.New<CompanyRecord>();
		comp.CompanyStaticContacts.Add(ann.ActRecordID);
		ann.ContactCompanys.Add(comp.ActRecordID);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Companies, EntityAction.New, comp);

		// Has the same ID as the company but no static contacts; it is written right after the
		// company is removed.
		CompanyRecord dropped = ConduitHarness.New<CompanyRecord>();
		dropped.ActRecordID = comp.ActRecordID;
		h.Sync(EntityType.Companies, EntityAction.Remove, comp, EntityType.Companies, EntityAction.Write, dropped,
			EntityType.Contacts, EntityAction.Write, ann);

		// Ann is rewritten still naming the company in ContactCompanys, yet her handheld copy
		// lists none.
		Assert.Empty(h.Handheld<ContactRecord>(ann.ActRecordID).ContactCompanys);
	}
}
