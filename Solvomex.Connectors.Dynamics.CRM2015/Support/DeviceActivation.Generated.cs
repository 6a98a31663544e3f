/*
 * Device registration error codes with explicit numeric values. The numbering skips 2, 5, 10 and
 * 12, so codes must be matched by value rather than by position.
 */
namespace Solvomex.Connectors.Dynamics.CRM2015.Support {
    
    public enum DeviceRegistrationErrorCode {
        
        Unknown = 0,
        
        InterfaceDisabled = 1,
        
        InvalidRequestFormat = 3,
        
        UnknownClientVersion = 4,
        
        BlankPassword = 6,
        
        MissingDeviceUserNameOrPassword = 7,
        
        InvalidParameterSyntax = 8,
        
        InvalidCharactersInCredentials = 9,
        
        InternalError = 11,
        
        DeviceAlreadyExists = 13,
    }
}
