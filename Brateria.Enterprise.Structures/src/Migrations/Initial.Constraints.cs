/*
 * Declares the primary and foreign keys for two tables created by this migration. Columns turns
 * column-name strings into the lambda expressions that CreateTableBuilder expects. Each Configure
 * method takes one table's builder and declares a composite primary key and two foreign keys.
 * Those keys cascade on delete and take no action on update.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    public partial class Initial : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        
        private void ConfigureSecurityGroupRoleConstraints<TColumns>( CreateTableBuilder<TColumns> table )
        {
            table.PrimaryKey( "PK_SecurityGroupRole", Columns<TColumns>( "GroupId", "RoleId" ) );
            
            table.ForeignKey( "FK_SecurityGroupRole_SecurityGroups_GroupId", Columns<TColumns>( "GroupId" ), "SecurityGroups", "Id", null, ReferentialAction.NoAction, ReferentialAction.Cascade );
            table.ForeignKey( "FK_SecurityGroupRole_SecurityRoles_RoleId", Columns<TColumns>( "RoleId" ), "SecurityRoles", "Id", null, ReferentialAction.NoAction, ReferentialAction.Cascade );
            
        }
        
        private void ConfigureExtInfoUserConstraints<TColumns>( CreateTableBuilder<TColumns> table )
        {
            // BatchClosed is part of the key, so the same ExtInfoId and UserId pair can occur once
            // for each BatchClosed value.
            table.PrimaryKey( "PK_ExtInfoUser", Columns<TColumns>( "ExtInfoId", "UserId", "BatchClosed" ) );
            
            // The principal column is ExtInfos.DocumentId rather than an Id column.
            table.ForeignKey( "FK_ExtInfoUser_ExtInfos_ExtInfoId", Columns<TColumns>( "ExtInfoId" ), "ExtInfos", "DocumentId", null, ReferentialAction.NoAction, ReferentialAction.Cascade );
            table.ForeignKey( "FK_ExtInfoUser_SecurityUsers_UserId", Columns<TColumns>( "UserId" ), "SecurityUsers", "Id", null, ReferentialAction.NoAction, ReferentialAction.Cascade );
            
        }
        
        /// <summary>
        /// Each name must be a property of TColumns, otherwise Expression.Property throws.
        /// </summary>
        private static Expression<Func<TColumns, object>> Columns<TColumns>( params string[] names )
        {
            var x = Expression.Parameter( typeof( TColumns ), "x" );
            var properties = names.Select( name => (Expression)Expression.Property( x, name ) ).ToArray();
            
            // A single column becomes x => (object)x.Name, and the Convert boxes value-type
            // properties.
            if ( properties.Length == 1 )
                return Expression.Lambda<Func<TColumns, object>>( Expression.Convert( properties[0], typeof( object ) ), x );
            
            var tupleDefinition = properties.Length == 2 ? typeof( Tuple<,> ) : typeof( Tuple<,,> );
            // For example, GroupId and RoleId give a Tuple of their two property types, built as x
            // => new Tuple(x.GroupId, x.RoleId).
            var tupleType = tupleDefinition.MakeGenericType( properties.Select( p => p.Type ).ToArray() );
            return Expression.Lambda<Func<TColumns, object>>( Expression.New( tupleType.GetConstructors()[0], properties ), x );
        }
        
    }
}
