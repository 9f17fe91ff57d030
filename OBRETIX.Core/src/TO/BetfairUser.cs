/*
 * Holds the logged-in user's name, currency, email, balance and two socket-state values for
 * binding. Every setter raises PropertyChanged unconditionally, so a pushed balance equal to the
 * old one still refreshes the view.
 */
using System;
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// The logged-in user. Balance is pushed by the balance socket; SocketPrices and SocketBets
    /// are 1 while those sockets are up and 0 while they reconnect.
    /// </summary>
    public class BetfairUser
        : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string username;
        private string currency;
        private string email;
        private double balance;
        /// <summary>
        /// Both socket values start at 0. Until a socket sets its value to 1, the user reads as not
        /// connected on it.
        /// </summary>
        private int socketPrices;
        private int socketBets;

        /// <summary>
        /// Only username, currency and balance are kept. vendorClientId, expiryDate, locale and
        /// country are accepted and dropped, and Email stays null until assigned.
        /// </summary>
        public BetfairUser(string username, string currency, double balance, string vendorClientId, DateTime expiryDate, string locale, string country)
        {
            this.username = username;
            this.currency = currency;
            this.balance = balance;
        }

        public string Username
        {
            get { return this.username; }
            set
            {
                this.username = value;
                OnPropertyChanged("Username");
            }
        }

        public string Currency
        {
            get { return this.currency; }
            set
            {
                this.currency = value;
                OnPropertyChanged("Currency");
            }
        }

        public string Email
        {
            get { return this.email; }
            set
            {
                this.email = value;
                OnPropertyChanged("Email");
            }
        }

        public double Balance
        {
            get { return this.balance; }
            set
            {
                this.balance = value;
                OnPropertyChanged("Balance");
            }
        }

        public int SocketPrices
        {
            get { return this.socketPrices; }
            set
            {
                this.socketPrices = value;
                OnPropertyChanged("SocketPrices");
            }
        }

        public int SocketBets
        {
            get { return this.socketBets; }
            set
            {
                this.socketBets = value;
                OnPropertyChanged("SocketBets");
            }
        }
    }
}
