' Import script of the example: runs once for each directory object.
' The help desk's second user-defined field takes the account's mail address.
SetTIField "USERDEF_2", GetDsField("mail")
