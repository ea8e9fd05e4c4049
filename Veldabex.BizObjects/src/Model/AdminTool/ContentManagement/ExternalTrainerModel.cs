/*
 * Keeps an external trainer's contact and fee data as a change-tracked model keyed by a Guid. Each
 * setter calls ChangeDetected before storing a value that differs. Loading reads one trainer row
 * and assigns each column through those setters. Saving updates the row when an Id exists, and
 * otherwise creates a row and keeps the Id it returns. Validation only requires a first and a last
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class ExternalTrainerModel : AbstractModelBase<Guid>, ITitledModel
    {
        /// <summary>
        /// These fields mirror trainer columns as text. Loading converts each column with ToString,
        /// so a DBNull column arrives as an empty string.
        /// </summary>
        private string _lastName;
        private string _firstName;
        private string _phone;
        private string _eMail;
        private string _company;
        private string _street;
        private string _zip;
        private string _city;
        private string _description;

        private bool _isQualifiedTrainer;

        /// <summary>
        /// Fee stays a string: it is read with ToString and passed to the trainer store unchanged,
        /// with no numeric parsing here.
        /// </summary>
        private string _fee;

        /// <summary>
        /// Null when no contact person is set.
        /// </summary>
        private int? _contactPersonId;

        #region Set/GetFields: LastName, FirstName, Phone, Email, Company, Street, Zip, City, Description, IsQualifiedTrainer, Fee, ContactPersonId
        public string LastName
        {
            get => _lastName;
            set
            {
                // ChangeDetected runs before the field is updated, and every setter in this class
                // uses that order.
                if (_lastName != value)
                {
                    ChangeDetected();
                    _lastName = value;
                }
            }
        }

        public string FirstName
        {
            get => _firstName;
            set
            {
                if (_firstName != value)
                {
                    ChangeDetected();
                    _firstName = value;
                }
            }
        }

        public string Email
        {
            get => _eMail;
            set
            {
                if (_eMail != value)
                {
                    ChangeDetected();
                    _eMail = value;
                }
            }
        }

        public string Company
        {
            get => _company;
            set
            {
                if (_company != value)
                {
                    ChangeDetected();
                    _company = value;
                }
            }
        }

        public string Street
        {
            get => _street;
            set
            {
                if (_street != value)
                {
                    ChangeDetected();
                    _street = value;
                }
            }
        }

        public string Zip
        {
            get => _zip;
            set
            {
                if (_zip != value)
                {
                    ChangeDetected();
                    _zip = value;
                }
            }
        }

        public string City
        {
            get => _city;
            set
            {
                if (_city != value)
                {
                    ChangeDetected();
                    _city = value;
                }
            }
        }

        public string Phone
        {
            get => _phone;
            set
            {
                if (_phone != value)
                {
                    ChangeDetected();
                    _phone = value;
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    ChangeDetected();
                    _description = value;
                }
            }
        }

        public bool IsQualifiedTrainer
        {
            get => _isQualifiedTrainer;
            set
            {
                if (_isQualifiedTrainer != value)
                {
                    ChangeDetected();
                    _isQualifiedTrainer = value;
                }
            }
        }

        public string Fee
        {
            get => _fee;
            set
            {
                if (_fee != value)
                {
                    ChangeDetected();
                    _fee = value;
                }
            }
        }

        public int? ContactPersonId
        {
            get => _contactPersonId;
            set
            {
                if (_contactPersonId != value)
                {
                    ChangeDetected();
                    _contactPersonId = value;
                }
            }
        }
        #endregion Set/GetFields: LastName, FirstName, Phone, Email, Company, Street, Zip, City, Description

        /// <summary>
        /// Joins first and last name with one space, e.g. "Anna" and "Berg" give "Anna Berg". A
        /// null first name leaves a leading space.
        /// </summary>
        public string ModelTitle
        {
            get
            {
                return $"{FirstName} {LastName}";
            }
        }

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Without an Id there is nothing to read, so it logs and returns, leaving all fields
            // as they are.
            if (Id.HasValue == false)
            {
                log.Warn("LoadDataFromDatabase() called when ExternalTrainerModel has null Id");
                return;
            }

            var trainerData = BOTrainers.Select(Id.Value);
            // A missing trainer is logged at fatal level but does not throw, and the fields keep
            // their current values.
            if (trainerData == null)
            {
                log.FatalFormat("Could not find trainer {0}", Id.Value);
                return;
            }

            // Values go through the public setters, so each one that differs from the current
            // field calls ChangeDetected.
            LastName = trainerData["lastName"].ToString();
            FirstName = trainerData["firstName"].ToString();
            Phone = trainerData["telephoneNumber"].ToString();
            Email = trainerData["email"].ToString();
            Company = trainerData["company"].ToString();
            Street = trainerData["street"].ToString();
            Zip = trainerData["zip"].ToString();
            City = trainerData["city"].ToString();
            Fee = trainerData["fee"].ToString();
            Description = trainerData["description"].ToString();
            // True only when GetInt returns 1. 0 is passed as its fallback, and any number other
            // than 1 gives false.
            IsQualifiedTrainer = CommonHelper.GetInt(trainerData["isQualifiedTrainer"], 0) == 1;
            ContactPersonId = CommonHelper.GetInt(trainerData["contactPersonID"]);
        }

        [NotViewEquatable]
        public int TabIndex { get; set; }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // An existing Id updates the trainer in place. Otherwise Create receives the mandator
            // id and the mandator's multi-mandator training setting, and the Guid it returns
            // becomes this model's Id.
            if (Id.HasValue)
                BOTrainers.Change(Id.Value, LastName, FirstName, Phone, Email, Company, Street, Zip, City, Fee, Description, ContactPersonId, IsQualifiedTrainer);
            else
                Id = BOTrainers.Create(currentUser.MandantId, currentUser.Mandator.TrainingsMultiMandator, null, LastName, FirstName, Phone, Email, Company, Street, Zip, City, Fee, Description, ContactPersonId, IsQualifiedTrainer, false);
        }

        #region IValidatableObject Members

        /// <summary>
        /// Both names are checked independently, so a model with neither name gets two messages.
        /// Whitespace-only names count as empty, and an empty list means valid.
        /// </summary>
        public List<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            var validationResults = new List<ValidationResult>();

            if (string.IsNullOrWhiteSpace(LastName))
            {
                validationResults.Add(new ValidationResult(currentUser.ResourceString("TrainerLastnameEmpty")));
            }

            if (string.IsNullOrWhiteSpace(FirstName))
            {
                validationResults.Add(new ValidationResult(currentUser.ResourceString("TrainerFirstnameEmpty")));
            }

            return validationResults;
        }

        #endregion IValidatableObject Members
    }
}
