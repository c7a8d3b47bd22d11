# Settings for the stubs (the stand-in for a domain-joined machine and its logged-on user):
# the test domain controller and the identity used when the code gives none.
export LDAP_SERVER=${LDAP_SERVER:-dc1.evledex.test}
export LDAP_USER=${LDAP_USER:-Administrator@evledex.test}
export LDAP_PASSWORD=${LDAP_PASSWORD:-Evledex-Test-2026!}
